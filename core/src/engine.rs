//! The guidance state machine behind the C ABI: one `Engine` per controller.

use crate::route::{self, bearing, metres, pt, pt_json, Pt, Route, Snap};
use serde_json::{json, Map, Value};
use std::collections::HashSet;
use std::sync::atomic::{AtomicU64, Ordering};

const DEFAULTS: &str = r#"{"off_route_m":40,"off_route_fixes":3,"off_route_ms":5000,"against_speed":3,
"reroute_gap_ms":10000,"pre_seconds":12,"pre_min_m":60,"alert_seconds":60,"alert_min_m":400,"post_min_m":1000,
"arrive_m":50,"arrive_speed":2,"arrive_ms":3000,"traffic_check_ms":180000,"faster_by_s":180,"faster_share":0.1,
"auto_traffic_reroute":false,"live_traffic":true,"continuous":false,"approach_m":300,"left_m":150,
"speeding_margin_kph":5,"speeding_after_ms":3000,"lost_after_ms":2000,"lost_accuracy_m":50,"lost_decay_ms":30000,
"lost_max_m":2000,"alternatives_window_m":300,"alternatives_window_ms":30000,"motion":true,"motion_rate_hz":20,
"share_speeds":false,"report_every_ms":60000,"calm_maneuver_m":1000,"calm_speed":8,"calm_after_ms":5000}"#;

static SESSIONS: AtomicU64 = AtomicU64::new(0);

fn ev(kind: &str, mut body: Value) -> Value {
    body["type"] = json!(kind);
    body
}

fn state_ev(s: &str) -> Value { ev("state", json!({"state": s})) }

fn finished(s: &str) -> bool { s == "done" || s == "skipped" }
fn ahead(s: &str) -> bool { s == "pending" || s == "approaching" }

struct Stop { v: Value, id: String, state: &'static str, left_told: bool }

struct Need { id: u64, purpose: String, reason: Option<String> }

#[derive(Clone, Copy)]
struct Fix { p: Pt, speed: Option<f64>, course: Option<f64>, time: i64 }

pub struct Engine {
    o: Map<String, Value>,
    state: &'static str,
    request: Value,
    stops: Vec<Stop>,
    session: String,
    next_id: u64,
    open: Option<Need>,
    online: bool,
    route: Option<Route>,
    targets: Vec<String>,
    leg: usize,
    maneuver: Option<usize>,
    snap: Option<Snap>,
    fix: Option<Fix>,
    inaccurate: bool,
    kept_course: Option<f64>,
    turned: bool,
    last_motion: Option<i64>,
    told: HashSet<(usize, usize, u8)>,
    off_count: u32,
    drifting: bool,
    off_since: i64,
    last_reroute: Option<i64>,
    retry: Option<(i64, String, Option<String>)>,
    avoid: Value,
    alts: Vec<Route>,
    faster: Option<Value>,
    next_traffic: Option<i64>,
    next_report: Option<i64>,
    next_window: Option<i64>,
    reports: bool,
    speeding_since: Option<i64>,
    speeding: bool,
    calm: bool,
    still_since: Option<i64>,
    inside_since: Option<i64>,
    leg_arrived: bool,
    free: Value,
    points: Vec<Value>,
    match_open: Option<u64>,
    probes: Vec<Value>,
    missed: bool,
    run_left: (f64, f64),
    pub journal: bool,
    pub rows: String,
    pub now: i64,
}

impl Engine {
    pub fn new(options: &str) -> Option<Engine> {
        let mut o: Map<String, Value> = serde_json::from_str(DEFAULTS).ok()?;
        let given: Map<String, Value> = serde_json::from_str(options).ok()?;
        for (k, v) in given {
            if o.get(&k).map_or(true, |d| d.is_number() == v.is_number() && d.is_boolean() == v.is_boolean()) { o.insert(k, v); }
        }
        Some(Engine {
            o, state: "idle", request: json!({}), stops: Vec::new(), session: String::new(), next_id: 0, open: None,
            online: true, route: None, targets: Vec::new(), leg: 0, maneuver: None, snap: None, fix: None,
            inaccurate: false, kept_course: None, turned: false, last_motion: None, told: HashSet::new(), off_count: 0, drifting: false,
            off_since: 0, last_reroute: None, retry: None, avoid: json!([]), alts: Vec::new(), faster: None,
            next_traffic: None, next_report: None, next_window: None, reports: true, speeding_since: None,
            speeding: false, calm: false, still_since: None, inside_since: None, leg_arrived: false, free: json!({}),
            points: Vec::new(), match_open: None, probes: Vec::new(), missed: false, run_left: (0.0, 0.0),
            journal: false, rows: String::new(), now: 0,
        })
    }

    fn f(&self, k: &str) -> f64 { self.o.get(k).and_then(Value::as_f64).unwrap_or(0.0) }
    fn b(&self, k: &str) -> bool { self.o.get(k).and_then(Value::as_bool).unwrap_or(false) }
    fn guiding(&self) -> bool { self.state == "guiding" || self.state == "rerouting" }

    fn stop_json(&self, i: usize) -> Value {
        let mut v = self.stops[i].v.clone();
        v["state"] = json!(self.stops[i].state);
        v
    }

    fn index(&self, id: &str) -> Option<usize> { self.stops.iter().position(|s| s.id == id) }

    /// Forgets the run before a new one starts.
    fn reset(&mut self, state: &'static str) {
        let (o, journal, rows, now, next_id) = (std::mem::take(&mut self.o), self.journal, std::mem::take(&mut self.rows), self.now, self.next_id);
        *self = Engine::new("{}").unwrap();
        self.o = o;
        self.journal = journal;
        self.rows = rows;
        self.now = now;
        self.next_id = next_id;
        self.state = state;
        self.session = format!("{:x}-{:x}", std::process::id(), SESSIONS.fetch_add(1, Ordering::Relaxed) + 1);
    }

    pub fn start(&mut self, text: &str) -> Vec<Value> {
        let request: Value = match serde_json::from_str(text) { Ok(v @ Value::Object(_)) => v, _ => return vec![] };
        self.reset("loading");
        self.stops = request["stops"].as_array().cloned().unwrap_or_default().into_iter()
            .map(|v| Stop { id: v["id"].as_str().unwrap_or("").to_string(), v, state: "pending", left_told: false }).collect();
        self.avoid = request.get("avoid").cloned().unwrap_or(json!([]));
        self.request = request;
        vec![state_ev("loading"), self.need("start", None)]
    }

    fn position(&self) -> Value { self.fix.map(|f| pt_json(f.p)).unwrap_or_else(|| self.request["from"].clone()) }

    fn need(&mut self, purpose: &str, reason: Option<&str>) -> Value {
        self.next_id += 1;
        self.open = Some(Need { id: self.next_id, purpose: purpose.into(), reason: reason.map(String::from) });
        let (from, r) = (self.position(), &self.request);
        let heading = self.fix.and_then(|f| f.course).map_or_else(|| r["heading"].clone(), |c| json!(c));
        let stops: Vec<&Stop> = self.stops.iter().filter(|s| ahead(s.state)).collect();
        let mut request = r.clone();
        request["from"] = from.clone();
        request["heading"] = heading.clone();
        request["stops"] = stops.iter().map(|s| s.v.clone()).collect();
        if self.avoid.as_array().map_or(false, |a| !a.is_empty()) { request["avoid"] = self.avoid.clone(); }
        let body = json!({"from": from, "heading": heading, "stops": stops.iter().map(|s| json!({"id": s.id, "at": s.v["at"]})).collect::<Vec<_>>(),
            "costing": r["costing"], "language": r["language"], "units": r["units"], "alternatives": r["alternatives"],
            "avoid": self.avoid, "purpose": purpose, "reason": reason});
        let mut open = body.clone();
        open["session"] = json!(self.session);
        let mut plm = vec![from.clone()];
        plm.extend(stops.iter().map(|s| s.v["at"].clone()));
        let plm: Vec<Value> = plm.iter().filter_map(pt).map(|p| json!([p.0, p.1])).collect();
        let spath = json!({"plm": plm, "cns": {"heading": heading, "avoid": self.avoid},
            "opts": {"costing": r["costing"], "language": r["language"], "units": r["units"], "alternatives": r["alternatives"]}});
        ev("need_route", json!({"id": self.next_id, "purpose": purpose, "reason": reason, "request": request,
            "dratarel_body": body, "open_body": open, "spath_body": spath}))
    }

    fn replan(&mut self, reason: &str) -> Vec<Value> {
        self.state = "rerouting";
        self.last_reroute = Some(self.now);
        vec![state_ev("rerouting"), ev("reroute", json!({"reason": reason})), self.need("reroute", Some(reason))]
    }

    /// Makes a solved route the one being driven: its legs end at the stops still ahead.
    fn set_route(&mut self, mut v: Value) -> Value {
        let ids: Vec<usize> = (0..self.stops.len()).filter(|&i| ahead(self.stops[i].state)).collect();
        self.targets = ids.iter().map(|&i| self.stops[i].id.clone()).collect();
        v["stops"] = ids.iter().map(|&i| self.stop_json(i)).collect();
        if v["language"].as_str().is_none() { v["language"] = self.request["language"].clone(); }
        if let Some(o) = v.as_object_mut() { o.remove("alternatives"); }
        let r = Route::from_value(v.clone());
        self.run_left = (r.length_m(), r.time_s());
        self.route = Some(r);
        self.leg = 0;
        self.maneuver = None;
        self.snap = None;
        self.told.clear();
        self.leg_arrived = false;
        self.inside_since = None;
        self.off_count = 0;
        ev("route", json!({"route": v}))
    }

    fn alternatives_ev(&self) -> Value {
        let main = self.route.as_ref().map_or((0.0, 0.0), |r| (r.time_s(), r.length_m()));
        let routes: Vec<Value> = self.alts.iter().enumerate().map(|(i, r)| {
            json!({"index": i, "time_s": r.time_s(), "length_m": r.length_m(), "toll": r.v["toll"], "highway": r.v["highway"],
                "ferry": r.v["ferry"], "delta_time_s": r.time_s() - main.0, "delta_length_m": r.length_m() - main.1,
                "shape": r.shape().iter().map(|p| json!([p.0, p.1])).collect::<Vec<_>>()})
        }).collect();
        ev("alternatives", json!({"routes": routes}))
    }

    fn connected(&mut self, online: bool) -> Vec<Value> {
        if self.online == online { return vec![]; }
        self.online = online;
        vec![ev("connection", json!({"online": online}))]
    }

    pub fn answer(&mut self, id: u64, text: &str) -> Vec<Value> {
        if self.open.as_ref().map_or(true, |n| n.id != id) { return vec![]; }
        let need = self.open.take().unwrap();
        let mut v = match route::parse(text) { Ok(v) => v, Err(_) => return self.fail(need) };
        let mut out = self.connected(true);
        if need.purpose == "traffic" {
            out.extend(self.traffic(v));
            return out;
        }
        let alts = v.get("alternatives").and_then(Value::as_array).cloned().unwrap_or_default();
        if let Some(o) = v.as_object_mut() { o.remove("alternatives"); }
        out.push(self.set_route(v));
        self.state = "guiding";
        out.push(state_ev("guiding"));
        if !alts.is_empty() || !self.alts.is_empty() {
            self.alts = alts.into_iter().map(Route::from_value).collect();
            self.next_window = None;
            out.push(self.alternatives_ev());
        }
        out
    }

    pub fn failed(&mut self, id: u64) -> Vec<Value> {
        if self.open.as_ref().map_or(true, |n| n.id != id) { return vec![]; }
        let need = self.open.take().unwrap();
        self.fail(need)
    }

    fn fail(&mut self, need: Need) -> Vec<Value> {
        let mut out = self.connected(false);
        if need.purpose == "start" {
            self.state = "failed";
            out.push(state_ev("failed"));
        } else {
            self.retry = Some((self.now + self.f("reroute_gap_ms") as i64, need.purpose, need.reason));
        }
        out
    }

    /// A live-traffic answer: offered, or taken at once, when it saves enough of the time left.
    fn traffic(&mut self, v: Value) -> Vec<Value> {
        let (time, left) = (v["time_s"].as_f64().unwrap_or(0.0), self.run_left.1);
        let saves = left - time;
        if saves < self.f("faster_by_s") || saves < self.f("faster_share") * left { return vec![]; }
        let taken = self.b("auto_traffic_reroute");
        let offer = ev("faster_route", json!({"saves_s": saves, "taken": taken, "time_s": time,
            "length_m": v["length_m"], "traffic": v["traffic"]}));
        if !taken {
            self.faster = Some(v);
            return vec![offer];
        }
        vec![self.set_route(v), ev("reroute", json!({"reason": "traffic"})), offer]
    }

    pub fn accept_faster(&mut self) -> Vec<Value> {
        match self.faster.take() {
            Some(v) => vec![self.set_route(v), ev("reroute", json!({"reason": "traffic"}))],
            None => vec![],
        }
    }

    pub fn choose_alternative(&mut self, i: usize) -> Vec<Value> {
        if i >= self.alts.len() { return vec![]; }
        let chosen = self.alts.remove(i).v;
        vec![self.set_route(chosen), ev("reroute", json!({"reason": "alternative"})), self.alternatives_ev()]
    }

    pub fn set_avoid(&mut self, text: &str) -> Vec<Value> {
        self.avoid = match serde_json::from_str(text) { Ok(v @ Value::Array(_)) => v, _ => return vec![] };
        if self.state == "guiding" { self.replan("options_changed") } else { vec![] }
    }

    pub fn stop(&mut self) -> Vec<Value> {
        let stops = std::mem::take(&mut self.stops);
        self.reset("idle");
        self.stops = stops;
        vec![state_ev("idle")]
    }

    pub fn stop_states(&self) -> Value {
        self.stops.iter().map(|s| json!({"id": s.id, "state": s.state})).collect()
    }

    pub fn stops_left(&self) -> Value {
        (0..self.stops.len()).filter(|&i| !finished(self.stops[i].state)).map(|i| self.stop_json(i)).collect()
    }

    pub fn set_stops(&mut self, text: &str) -> Vec<Value> {
        let given = match serde_json::from_str::<Value>(text) { Ok(Value::Array(a)) => a, _ => return vec![] };
        let (done, held): (Vec<Stop>, Vec<Stop>) = std::mem::take(&mut self.stops).into_iter().partition(|s| finished(s.state));
        self.stops = done;
        for v in given {
            let id = v["id"].as_str().unwrap_or("").to_string();
            let (state, left_told) = held.iter().find(|s| s.id == id).map_or(("pending", false), |s| (s.state, s.left_told));
            self.stops.push(Stop { id, v, state, left_told });
        }
        vec![]
    }

    /// Skips, completes or reopens stops; a change to a stop still ahead replans.
    pub fn change(&mut self, ids: &[String], to: &'static str) -> Vec<Value> {
        let mut replan = false;
        for id in ids {
            let i = match self.index(id) { Some(i) => i, None => continue };
            let was = self.stops[i].state;
            if (to == "pending") == finished(was) {
                replan |= to == "pending" || ahead(was);
                self.stops[i].state = to;
                self.stops[i].left_told = false;
            }
        }
        if !self.guiding() { return vec![]; }
        if self.stops.iter().all(|s| finished(s.state)) {
            self.state = "arrived";
            return vec![state_ev("arrived")];
        }
        if replan && self.stops.iter().any(|s| ahead(s.state)) { self.replan("stops_changed") } else { vec![] }
    }

    pub fn update(&mut self, lng: f64, lat: f64, speed: f64, course: f64, accuracy: f64, time: i64) -> Vec<Value> {
        let p = (lng, lat);
        let known = |x: f64| if x.is_finite() { Some(x) } else { None };
        let (mut speed, mut course) = (known(speed), known(course));
        self.now = self.now.max(time);
        self.inaccurate = known(accuracy).map_or(false, |a| a > self.f("lost_accuracy_m"));
        if self.inaccurate { return self.timed(); }
        if let (true, Some(prev)) = (self.b("motion"), self.fix) {
            let (dt, d) = ((time - prev.time) as f64 / 1000.0, metres(prev.p, p));
            if speed.is_none() && dt > 0.0 { speed = Some(d / dt); }
            if course.is_none() {
                course = if self.turned { self.kept_course } else if d > 1.0 { Some(bearing(prev.p, p)) } else { prev.course };
            }
        }
        let fix = Fix { p, speed, course, time };
        self.fix = Some(fix);
        self.kept_course = course;
        self.turned = false;
        let running = self.guiding() || self.state == "free_drive";
        if running && self.b("share_speeds") {
            self.probes.push(json!({"time": time, "lat": lat, "lng": lng, "speed": speed, "course": course}));
        }
        let mut out = if self.guiding() { self.guide(fix) } else { vec![] };
        if self.state == "free_drive" {
            self.points.push(json!({"time": time, "lng": lng, "lat": lat, "speed": speed, "course": course}));
            if self.match_open.is_none() {
                self.next_id += 1;
                self.match_open = Some(self.next_id);
                let f = &self.free;
                let body = json!({"session": self.session, "costing": f["costing"], "language": f["language"],
                    "units": f["units"], "points": std::mem::take(&mut self.points)});
                out.push(ev("need_match", json!({"id": self.next_id, "body": body})));
            }
        }
        out.extend(self.timed());
        out
    }

    /// Progress, announcements, stops and off-route for one accepted fix.
    fn guide(&mut self, fix: Fix) -> Vec<Value> {
        let (s, leg) = match self.route.as_ref() { Some(r) => (r.legs[self.leg].snap(fix.p, fix.course), self.leg), None => return vec![] };
        let speed = fix.speed.unwrap_or(0.0);
        let counting = s.off > self.f("off_route_m") || (s.against && speed >= self.f("against_speed"));
        let new_drift = !std::mem::replace(&mut self.drifting, counting) && counting;
        let mut out = vec![];
        let back = if counting {
            if self.off_count == 0 { self.off_since = fix.time; }
            self.off_count += 1;
            Some(json!({"bearing_deg": bearing(fix.p, s.pt), "distance_m": s.off}))
        } else {
            self.off_count = 0;
            None
        };
        out.push(self.progress(&s, speed, fix.time, false, back.clone()));
        let limit = self.route.as_ref().unwrap().legs[self.leg].limit_at(s.seg);
        out.extend(self.speeding_at(limit, speed, fix.time));
        if let (Some(b), true) = (back, new_drift) { out.push(ev("return_to_route", b)); }
        if self.state == "guiding" {
            out.extend(self.announce(&s, speed));
            out.extend(self.stops_at(&s, speed, fix.time));
        }
        let gap_ok = self.last_reroute.map_or(true, |t| fix.time - t >= self.f("reroute_gap_ms") as i64);
        if counting && self.off_count >= self.f("off_route_fixes") as u32 && fix.time - self.off_since >= self.f("off_route_ms") as i64
            && gap_ok && self.guiding() {
            self.off_count = 0;
            out.extend(self.replan("off_route"));
        }
        if leg == self.leg { self.snap = Some(s); }
        out
    }

    fn progress(&mut self, s: &Snap, speed: f64, time: i64, estimated: bool, back: Option<Value>) -> Value {
        let r = self.route.as_ref().unwrap();
        let leg = &r.legs[self.leg];
        let m = leg.maneuver_at(s.along);
        let to_next = leg.begin_m(m + 1) - s.along;
        let leg_left = (leg.len() - s.along).max(0.0);
        let leg_left_s = leg.time_left(m, s.along);
        let (mut run_m, mut run_s, mut etas) = (leg_left, leg_left_s, vec![]);
        for (i, l) in r.legs.iter().enumerate() {
            if i > self.leg { run_m += l.len(); run_s += l.time_s; }
            etas.push(if i < self.leg { 0.0 } else { run_s });
        }
        let states: Vec<Value> = r.v["stops"].as_array().map(|a| a.iter().map(|st| {
            let id = st["id"].as_str().unwrap_or("");
            json!({"id": id, "state": self.index(id).map_or("pending", |i| self.stops[i].state)})
        }).collect()).unwrap_or_default();
        etas.truncate(states.len());
        let shows = to_next >= self.f("left_m") && to_next <= self.f("approach_m");
        let next = leg.maneuvers.get(m + 1).filter(|_| shows).map(|x| (x.v["lanes"].clone(), x.v["sign"].clone()));
        let limit = leg.limit_at(s.seg);
        let road = leg.maneuvers.get(m).and_then(|x| x.v["street_names"].get(0).cloned()).unwrap_or(Value::Null);
        if to_next <= self.f("calm_maneuver_m") {
            self.calm = false;
            self.still_since = None;
        } else if speed >= self.f("calm_speed") {
            self.calm = true;
            self.still_since = None;
        } else if time - *self.still_since.get_or_insert(time) >= self.f("calm_after_ms") as i64 {
            self.calm = false;
        }
        self.run_left = (run_m, run_s);
        let mut out = json!({"leg": self.leg, "maneuver": m, "along_leg_m": s.along, "to_next_maneuver_m": to_next,
            "leg_left_m": leg_left, "leg_left_s": leg_left_s, "run_left_m": run_m, "run_left_s": run_s, "stop_etas_s": etas,
            "stop_states": states, "snapped": {"seg": s.seg, "along_m": s.along, "point": pt_json(s.pt), "bearing": s.bearing,
            "off_m": s.off, "against": s.against}, "speed_limit_kph": limit, "estimated": estimated,
            "return_to_route": back, "road_name": road, "calm": self.calm});
        if let Some((lanes, sign)) = next {
            out["lanes"] = lanes;
            out["sign"] = sign;
        }
        ev("progress", json!({"progress": out}))
    }

    fn speeding_at(&mut self, limit: Option<f64>, speed: f64, time: i64) -> Vec<Value> {
        let (limit, kph) = (limit.unwrap_or(0.0), speed * 3.6);
        if limit > 0.0 && kph > limit + self.f("speeding_margin_kph") {
            let since = *self.speeding_since.get_or_insert(time);
            if !self.speeding && time - since >= self.f("speeding_after_ms") as i64 {
                self.speeding = true;
                return vec![ev("speeding", json!({"limit_kph": limit, "speed_kph": kph}))];
            }
        } else {
            self.speeding_since = None;
            if self.speeding {
                self.speeding = false;
                return vec![ev("speeding_ended", json!({}))];
            }
        }
        vec![]
    }

    fn announce(&mut self, s: &Snap, speed: f64) -> Vec<Value> {
        let r = self.route.as_ref().unwrap();
        let leg = &r.legs[self.leg];
        let m = leg.maneuver_at(s.along);
        let mut said = vec![];
        if self.maneuver != Some(m) && leg.maneuvers.get(m).map_or(false, |x| x.length_m >= self.f("post_min_m")) { said.push((m, 2u8, "verbal_post", "post")); }
        if m + 1 < leg.maneuvers.len() {
            let d = leg.begin_m(m + 1) - s.along;
            if d <= self.f("alert_min_m").max(speed * self.f("alert_seconds")) { said.push((m + 1, 0, "verbal_alert", "alert")); }
            if d <= self.f("pre_min_m").max(speed * self.f("pre_seconds")) { said.push((m + 1, 1, "verbal_pre", "pre")); }
        }
        let mut out = vec![];
        for (i, k, verbal, kind) in said {
            if !self.told.insert((self.leg, i, k)) { continue; }
            let v = &leg.maneuvers[i].v;
            let text = v[verbal].as_str().or_else(|| v["instruction"].as_str()).unwrap_or("");
            out.push(ev("announcement", json!({"announcement": {"text": text, "kind": kind, "leg": self.leg, "maneuver": i}})));
        }
        self.maneuver = Some(m);
        out
    }

    /// Approach and arrival at the stop the current leg ends at, and stops left unfinished.
    fn stops_at(&mut self, s: &Snap, speed: f64, time: i64) -> Vec<Value> {
        let mut out = vec![];
        let p = self.fix.unwrap().p;
        for i in 0..self.stops.len() {
            let d = pt(&self.stops[i].v["at"]).map_or(0.0, |at| metres(p, at));
            if self.stops[i].state == "awaiting" && !self.stops[i].left_told && d > self.f("left_m") {
                self.stops[i].left_told = true;
                self.missed = true;
                out.push(ev("left_unfinished", json!({"stop": self.stop_json(i), "distance_m": d})));
            }
        }
        let i = match self.targets.get(self.leg).and_then(|id| self.index(id)) { Some(i) if !self.leg_arrived => i, _ => return out };
        let dist = (self.route.as_ref().unwrap().legs[self.leg].len() - s.along).max(0.0);
        let near = |k: &str| self.stops[i].v[k].as_f64().unwrap_or_else(|| self.f(k));
        let (approach_m, arrive_m) = (near("approach_m"), near("arrive_m"));
        if self.stops[i].state == "pending" && dist <= approach_m {
            self.stops[i].state = "approaching";
            out.push(ev("approach", json!({"leg": self.leg, "stop": self.stop_json(i), "distance_m": dist})));
        }
        if dist <= arrive_m {
            let since = *self.inside_since.get_or_insert(time);
            if speed < self.f("arrive_speed") || time - since >= self.f("arrive_ms") as i64 { out.extend(self.arrive(i)); }
        } else {
            self.inside_since = None;
        }
        if s.past_end && !self.leg_arrived { out.extend(self.arrive(i)); }
        out
    }

    fn arrive(&mut self, i: usize) -> Vec<Value> {
        self.stops[i].state = if self.b("continuous") { "awaiting" } else { "done" };
        let mut out = vec![ev("arrive", json!({"leg": self.leg, "stop": self.stop_json(i)}))];
        self.leg_arrived = true;
        self.inside_since = None;
        if self.leg + 1 < self.route.as_ref().map_or(0, |r| r.legs.len()) {
            self.leg += 1;
            self.leg_arrived = false;
            self.maneuver = None;
            self.snap = None;
        }
        if self.stops.iter().all(|s| finished(s.state)) {
            self.state = "arrived";
            out.push(state_ev("arrived"));
        }
        out
    }

    /// What runs on the clock: coasting while the fix is lost, arrival deadlines and `timed`.
    pub fn tick(&mut self, time: i64) -> Vec<Value> {
        self.now = self.now.max(time);
        let mut out = vec![];
        if let (true, Some(fix), Some(base)) = (self.guiding() && self.route.is_some(), self.fix, self.snap.as_ref().map(|s| s.along)) {
            let age = time - fix.time;
            if age > self.f("lost_after_ms") as i64 || self.inaccurate {
                let coast = (fix.speed.unwrap_or(0.0) * age.min(self.f("lost_decay_ms") as i64).max(0) as f64 / 1000.0).min(self.f("lost_max_m"));
                let s = self.route.as_ref().unwrap().legs[self.leg].at(base + coast);
                out.push(self.progress(&s, fix.speed.unwrap_or(0.0), time, true, None));
            }
            let i = self.targets.get(self.leg).and_then(|id| self.index(id));
            if let (Some(i), Some(since), "guiding") = (i, self.inside_since, self.state) {
                if time - since >= self.f("arrive_ms") as i64 && !self.leg_arrived { out.extend(self.arrive(i)); }
            }
        }
        out.extend(self.timed());
        out
    }

    /// Retries, traffic checks, reports with probes, and the alternatives window.
    fn timed(&mut self) -> Vec<Value> {
        let now = self.now;
        let mut out = vec![];
        if let Some((at, _, _)) = self.retry {
            if now >= at && self.open.is_none() {
                let (_, purpose, reason) = self.retry.take().unwrap();
                out.push(self.need(&purpose, reason.as_deref()));
            }
        }
        // Whether a period that began at the first timed call is due, and when the next one is.
        let every = |next: &mut Option<i64>, ms: f64| match *next {
            Some(t) if now < t => false,
            t => { *next = Some(now + ms as i64); t.is_some() }
        };
        if self.b("live_traffic") && self.state == "guiding" {
            let mut next = self.next_traffic;
            if every(&mut next, self.f("traffic_check_ms")) && self.open.is_none() { out.push(self.need("traffic", Some("traffic"))); }
            self.next_traffic = next;
        }
        if self.guiding() || self.state == "free_drive" {
            let mut next = self.next_report;
            if every(&mut next, self.f("report_every_ms")) {
                if self.reports { out.push(self.report()); }
                if !self.probes.is_empty() { out.push(ev("probe", json!({"samples": std::mem::take(&mut self.probes)}))); }
            }
            self.next_report = next;
        }
        if !self.alts.is_empty() {
            let mut next = self.next_window;
            if every(&mut next, self.f("alternatives_window_ms")) {
                if let Some(p) = self.fix.map(|f| f.p) {
                    let (before, m) = (self.alts.len(), self.f("alternatives_window_m"));
                    self.alts.retain(|a| a.shape().iter().any(|q| metres(p, *q) <= m));
                    if self.alts.len() != before { out.push(self.alternatives_ev()); }
                }
            }
            self.next_window = next;
        }
        out
    }

    fn report(&self) -> Value {
        let m = self.route.as_ref().zip(self.snap.as_ref()).map_or(0, |(r, s)| r.legs[self.leg].maneuver_at(s.along));
        ev("report", json!({"body": {"time_ms": self.now, "session": self.session, "state": self.state, "leg": self.leg,
            "maneuver": m, "at": self.fix.map(|f| pt_json(f.p)), "run_left_m": self.run_left.0, "run_left_s": self.run_left.1,
            "stops": self.stop_states(), "missed": self.missed}}))
    }

    pub fn reports_off(&mut self) -> Vec<Value> {
        self.reports = false;
        vec![]
    }

    pub fn motion(&mut self, time: i64, yaw_dps: f64) -> Vec<Value> {
        if !self.b("motion") { return vec![]; }
        let gap = 1000.0 / self.f("motion_rate_hz").max(0.001);
        if let Some(last) = self.last_motion {
            if ((time - last) as f64) < gap { return vec![]; }
            if let Some(c) = self.kept_course {
                let dt = ((time - last) as f64 / 1000.0).min(1.0);
                self.kept_course = Some((c - yaw_dps * dt).rem_euclid(360.0));
                self.turned = true;
            }
        }
        self.last_motion = Some(time);
        vec![]
    }

    pub fn start_free_drive(&mut self, text: &str) -> Vec<Value> {
        let params: Value = match serde_json::from_str(text) { Ok(v @ Value::Object(_)) => v, _ => return vec![] };
        self.reset("free_drive");
        self.free = params;
        vec![state_ev("free_drive")]
    }

    pub fn match_answer(&mut self, id: u64, text: &str) -> Vec<Value> {
        if self.match_open != Some(id) { return vec![]; }
        let v: Value = match serde_json::from_str(text) { Ok(v @ Value::Object(_)) => v, _ => return self.match_failed(id) };
        self.match_open = None;
        let mut out = self.connected(true);
        let point = v.get("point").and_then(pt).or_else(|| self.fix.map(|f| f.p)).unwrap_or((0.0, 0.0));
        let limit = v["speed_limit_kph"].as_f64();
        out.push(ev("progress", json!({"progress": {"leg": 0, "maneuver": 0, "snapped": {"seg": 0, "along_m": 0, "point": pt_json(point),
            "bearing": v["bearing"].as_f64().unwrap_or(0.0), "off_m": 0, "against": false}, "road_name": v["road_name"],
            "speed_limit_kph": limit, "estimated": false, "calm": false}})));
        let (speed, time) = self.fix.map_or((0.0, self.now), |f| (f.speed.unwrap_or(0.0), f.time));
        out.extend(self.speeding_at(limit, speed, time));
        out
    }

    pub fn match_failed(&mut self, id: u64) -> Vec<Value> {
        if self.match_open != Some(id) { return vec![]; }
        self.match_open = None;
        self.connected(false)
    }
}
