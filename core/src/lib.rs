//! sNav's native engine core: the C ABI that src/Native/Foundation.cs binds.
//! Strings in are UTF-8; every string returned, but snav_version's, is freed by snav_free_string.

mod engine;
mod route;

use engine::Engine;
use serde_json::{json, Value};
use std::ffi::{CStr, CString};
use std::os::raw::c_char;

const LANGUAGES: [&str; 14] = ["en-US", "zh-CN", "zh-TW", "de-DE", "es-ES", "fr-FR", "it-IT", "nl-NL", "pt-PT", "sr-Latn", "hu-HU", "pl-PL", "sk-SK", "cs-CZ"];

fn text<'a>(s: *const c_char) -> &'a str {
    if s.is_null() { return ""; }
    unsafe { CStr::from_ptr(s) }.to_str().unwrap_or("")
}

fn give(s: String) -> *mut c_char {
    CString::new(s.replace('\0', "")).unwrap().into_raw()
}

/// Runs one call on the engine, keeps its journal row, and hands back its events as a JSON array.
fn call(h: *mut Engine, name: &str, f: impl FnOnce(&mut Engine) -> Vec<Value>) -> *mut c_char {
    if h.is_null() { return give("[]".into()); }
    let e = unsafe { &mut *h };
    let out = Value::Array(f(e)).to_string();
    journal(e, name, &out);
    give(out)
}

fn journal(e: &mut Engine, name: &str, out: &str) {
    if e.journal { e.rows.push_str(&format!("{}\t{}\t{}\n", e.now, name, out)); }
}

/// Like `call`, for the reads that answer a table rather than events.
fn read(h: *mut Engine, name: &str, f: impl FnOnce(&Engine) -> Value) -> *mut c_char {
    if h.is_null() { return give("[]".into()); }
    let e = unsafe { &mut *h };
    let out = f(e).to_string();
    journal(e, name, &out);
    give(out)
}

#[no_mangle]
pub extern "C" fn snav_new(options: *const c_char) -> *mut Engine {
    Engine::new(text(options)).map_or(std::ptr::null_mut(), |e| Box::into_raw(Box::new(e)))
}

#[no_mangle]
pub extern "C" fn snav_free(h: *mut Engine) {
    if !h.is_null() { drop(unsafe { Box::from_raw(h) }); }
}

#[no_mangle]
pub extern "C" fn snav_free_string(s: *mut c_char) {
    if !s.is_null() { drop(unsafe { CString::from_raw(s) }); }
}

#[no_mangle]
pub extern "C" fn snav_start(h: *mut Engine, start: *const c_char) -> *mut c_char { call(h, "start", |e| e.start(text(start))) }

#[no_mangle]
pub extern "C" fn snav_update(h: *mut Engine, lng: f64, lat: f64, speed: f64, course: f64, accuracy: f64, time_ms: i64) -> *mut c_char {
    call(h, "update", |e| e.update(lng, lat, speed, course, accuracy, time_ms))
}

#[no_mangle]
pub extern "C" fn snav_route_answer(h: *mut Engine, id: u64, json: *const c_char) -> *mut c_char { call(h, "route_answer", |e| e.answer(id, text(json))) }

#[no_mangle]
pub extern "C" fn snav_route_failed(h: *mut Engine, id: u64) -> *mut c_char { call(h, "route_failed", |e| e.failed(id)) }

#[no_mangle]
pub extern "C" fn snav_set_stops(h: *mut Engine, stops: *const c_char) -> *mut c_char { call(h, "set_stops", |e| e.set_stops(text(stops))) }

#[no_mangle]
pub extern "C" fn snav_skip_stop(h: *mut Engine, id: *const c_char) -> *mut c_char { call(h, "skip_stop", |e| e.change(&[text(id).into()], "skipped")) }

#[no_mangle]
pub extern "C" fn snav_complete_stop(h: *mut Engine, id: *const c_char) -> *mut c_char { call(h, "complete_stop", |e| e.change(&[text(id).into()], "done")) }

#[no_mangle]
pub extern "C" fn snav_complete_stops(h: *mut Engine, ids: *const c_char) -> *mut c_char {
    let ids: Vec<String> = serde_json::from_str(text(ids)).unwrap_or_default();
    call(h, "complete_stops", |e| e.change(&ids, "done"))
}

#[no_mangle]
pub extern "C" fn snav_reopen_stop(h: *mut Engine, id: *const c_char) -> *mut c_char { call(h, "reopen_stop", |e| e.change(&[text(id).into()], "pending")) }

#[no_mangle]
pub extern "C" fn snav_stop_states(h: *mut Engine) -> *mut c_char { read(h, "stop_states", Engine::stop_states) }

#[no_mangle]
pub extern "C" fn snav_accept_faster(h: *mut Engine) -> *mut c_char { call(h, "accept_faster", Engine::accept_faster) }

#[no_mangle]
pub extern "C" fn snav_stop(h: *mut Engine) -> *mut c_char { call(h, "stop", Engine::stop) }

#[no_mangle]
pub extern "C" fn snav_stops_left(h: *mut Engine) -> *mut c_char { read(h, "stops_left", Engine::stops_left) }

#[no_mangle]
pub extern "C" fn snav_tick(h: *mut Engine, time_ms: i64) -> *mut c_char { call(h, "tick", |e| e.tick(time_ms)) }

#[no_mangle]
pub extern "C" fn snav_motion(h: *mut Engine, time_ms: i64, yaw_rate_dps: f64, _accel_x: f64, _accel_y: f64) -> *mut c_char {
    call(h, "motion", |e| e.motion(time_ms, yaw_rate_dps))
}

#[no_mangle]
pub extern "C" fn snav_choose_alternative(h: *mut Engine, index: u32) -> *mut c_char { call(h, "choose_alternative", |e| e.choose_alternative(index as usize)) }

#[no_mangle]
pub extern "C" fn snav_set_avoid(h: *mut Engine, avoid: *const c_char) -> *mut c_char { call(h, "set_avoid", |e| e.set_avoid(text(avoid))) }

#[no_mangle]
pub extern "C" fn snav_start_free_drive(h: *mut Engine, params: *const c_char) -> *mut c_char { call(h, "start_free_drive", |e| e.start_free_drive(text(params))) }

#[no_mangle]
pub extern "C" fn snav_match_answer(h: *mut Engine, id: u64, json: *const c_char) -> *mut c_char { call(h, "match_answer", |e| e.match_answer(id, text(json))) }

#[no_mangle]
pub extern "C" fn snav_match_failed(h: *mut Engine, id: u64) -> *mut c_char { call(h, "match_failed", |e| e.match_failed(id)) }

#[no_mangle]
pub extern "C" fn snav_journal(h: *mut Engine, on: bool) {
    if !h.is_null() { unsafe { &mut *h }.journal = on; }
}

#[no_mangle]
pub extern "C" fn snav_journal_take(h: *mut Engine) -> *mut c_char {
    if h.is_null() { return std::ptr::null_mut(); }
    give(std::mem::take(&mut unsafe { &mut *h }.rows))
}

#[no_mangle]
pub extern "C" fn snav_reports_off(h: *mut Engine) -> *mut c_char { call(h, "reports_off", Engine::reports_off) }

#[no_mangle]
pub extern "C" fn snav_language_for(tag: *const c_char) -> *mut c_char {
    let tag = text(tag).replace('_', "-");
    give(LANGUAGES.iter().find(|l| l.eq_ignore_ascii_case(&tag)).unwrap_or(&"en-US").to_string())
}

#[no_mangle]
pub extern "C" fn snav_route_parse(json: *const c_char) -> *mut c_char {
    give(match route::parse(text(json)) { Ok(v) => v.to_string(), Err(e) => json!({ "error": e }).to_string() })
}

#[no_mangle]
pub extern "C" fn snav_version() -> *const c_char {
    concat!(env!("CARGO_PKG_VERSION"), "\0").as_ptr() as *const c_char
}
