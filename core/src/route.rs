//! The solved route: parsing a route answer, and the geometry guidance measures on it.

use serde_json::{json, Value};

pub type Pt = (f64, f64); // (lng, lat)

const R: f64 = 6_371_008.8;

pub fn metres(a: Pt, b: Pt) -> f64 {
    let (la1, la2) = (a.1.to_radians(), b.1.to_radians());
    let h = ((la2 - la1) / 2.0).sin().powi(2) + la1.cos() * la2.cos() * ((b.0 - a.0).to_radians() / 2.0).sin().powi(2);
    2.0 * R * h.sqrt().min(1.0).asin()
}

pub fn bearing(a: Pt, b: Pt) -> f64 {
    let (la1, la2, dl) = (a.1.to_radians(), b.1.to_radians(), (b.0 - a.0).to_radians());
    let y = dl.sin() * la2.cos();
    let x = la1.cos() * la2.sin() - la1.sin() * la2.cos() * dl.cos();
    (y.atan2(x).to_degrees() + 360.0) % 360.0
}

/// The smallest angle between two bearings, 0 to 180.
pub fn turn(a: f64, b: f64) -> f64 {
    let d = (a - b).rem_euclid(360.0);
    if d > 180.0 { 360.0 - d } else { d }
}

pub fn pt(v: &Value) -> Option<Pt> {
    match v {
        Value::Array(a) if a.len() >= 2 => Some((a[0].as_f64()?, a[1].as_f64()?)),
        Value::Object(o) => Some((o.get("lng")?.as_f64()?, o.get("lat")?.as_f64()?)),
        _ => None,
    }
}

pub fn pt_json(p: Pt) -> Value { json!({"lng": p.0, "lat": p.1}) }

pub struct Maneuver { pub v: Value, pub begin: usize, pub dest: bool, pub length_m: f64 }

pub struct Leg { pub shape: Vec<Pt>, pub cum: Vec<f64>, pub maneuvers: Vec<Maneuver>, pub time_s: f64, pub limits: Vec<(usize, usize, f64)> }

pub struct Route { pub legs: Vec<Leg>, pub v: Value }

/// Where a position lies on a leg.
pub struct Snap { pub seg: usize, pub along: f64, pub pt: Pt, pub bearing: f64, pub off: f64, pub against: bool, pub past_end: bool }

fn num(v: &Value, k: &str) -> Option<f64> { v.get(k).and_then(Value::as_f64) }

impl Leg {
    pub fn len(&self) -> f64 { self.cum.last().cloned().unwrap_or(0.0) }

    fn seg_bearing(&self, i: usize) -> f64 {
        if self.shape.len() < 2 { return 0.0; }
        let i = i.min(self.shape.len() - 2);
        bearing(self.shape[i], self.shape[i + 1])
    }

    /// Snaps p to the nearest point of the leg, on a plane flattened around p.
    pub fn snap(&self, p: Pt, course: Option<f64>) -> Snap {
        let k = p.1.to_radians().cos();
        let xy = |q: Pt| ((q.0 - p.0) * k, q.1 - p.1);
        let (mut best, mut best_d, mut best_t, mut raw_t) = (0usize, f64::MAX, 0.0, 0.0);
        for i in 0..self.shape.len().saturating_sub(1) {
            let (a, b) = (xy(self.shape[i]), xy(self.shape[i + 1]));
            let (dx, dy) = (b.0 - a.0, b.1 - a.1);
            let l2 = dx * dx + dy * dy;
            let t = if l2 > 0.0 { -(a.0 * dx + a.1 * dy) / l2 } else { 0.0 };
            let tc = t.max(0.0).min(1.0);
            let (x, y) = (a.0 + dx * tc, a.1 + dy * tc);
            let d = x * x + y * y;
            if d < best_d { best = i; best_d = d; best_t = tc; raw_t = t; }
        }
        if self.shape.len() < 2 {
            let q = self.shape.first().cloned().unwrap_or(p);
            return Snap { seg: 0, along: 0.0, pt: q, bearing: 0.0, off: metres(p, q), against: false, past_end: false };
        }
        let (a, b) = (self.shape[best], self.shape[best + 1]);
        let q = (a.0 + (b.0 - a.0) * best_t, a.1 + (b.1 - a.1) * best_t);
        let sb = self.seg_bearing(best);
        Snap {
            seg: best,
            along: self.cum[best] + (self.cum[best + 1] - self.cum[best]) * best_t,
            pt: q,
            bearing: sb,
            off: metres(p, q),
            against: course.map_or(false, |c| turn(c, sb) > 90.0),
            past_end: best + 2 == self.shape.len() && raw_t > 1.0,
        }
    }

    /// The point `along` metres into the leg.
    pub fn at(&self, along: f64) -> Snap {
        if self.shape.len() < 2 { return self.snap(self.shape.first().cloned().unwrap_or((0.0, 0.0)), None); }
        let along = along.max(0.0).min(self.len());
        let mut i = 0;
        while i + 2 < self.shape.len() && self.cum[i + 1] < along { i += 1; }
        let (a, b) = (self.shape[i], *self.shape.get(i + 1).unwrap_or(&self.shape[i]));
        let span = self.cum.get(i + 1).cloned().unwrap_or(self.cum[i]) - self.cum[i];
        let t = if span > 0.0 { (along - self.cum[i]) / span } else { 0.0 };
        Snap { seg: i, along, pt: (a.0 + (b.0 - a.0) * t, a.1 + (b.1 - a.1) * t), bearing: self.seg_bearing(i), off: 0.0, against: false, past_end: false }
    }

    /// The maneuver being driven at `along`.
    pub fn maneuver_at(&self, along: f64) -> usize {
        let mut m = 0;
        for (i, x) in self.maneuvers.iter().enumerate() {
            if self.begin_m(i) <= along + 0.5 && (!x.dest || along + 1.0 >= self.len()) { m = i; }
        }
        m
    }

    /// Seconds left from `along`, in maneuver `m`: the rest of `m` by the share of its length left,
    /// plus every later maneuver's time; the leg's time by distance when no maneuver has one.
    pub fn time_left(&self, m: usize, along: f64) -> f64 {
        let times: Vec<Option<f64>> = self.maneuvers.iter().map(|x| num(&x.v, "time_s")).collect();
        if times.iter().all(Option::is_none) {
            return if self.len() > 0.0 { self.time_s * (self.len() - along).max(0.0) / self.len() } else { 0.0 };
        }
        let span = self.begin_m(m + 1) - self.begin_m(m);
        let share = if span > 0.0 { ((self.begin_m(m + 1) - along) / span).max(0.0).min(1.0) } else { 0.0 };
        times.iter().enumerate().skip(m).map(|(i, t)| t.unwrap_or(0.0) * if i == m { share } else { 1.0 }).sum()
    }

    pub fn begin_m(&self, m: usize) -> f64 {
        self.maneuvers.get(m).map_or(self.len(), |x| self.cum.get(x.begin).or(self.cum.last()).cloned().unwrap_or(0.0))
    }

    pub fn limit_at(&self, seg: usize) -> Option<f64> {
        self.limits.iter().find(|l| l.0 <= seg && seg < l.1).map(|l| l.2)
    }
}

impl Route {
    pub fn from_value(v: Value) -> Route {
        let legs = v["legs"].as_array().cloned().unwrap_or_default().iter().map(|l| {
            let shape: Vec<Pt> = l["shape"].as_array().map(|a| a.iter().filter_map(pt).collect()).unwrap_or_default();
            Leg {
                cum: l["cum"].as_array().map(|a| a.iter().map(|x| x.as_f64().unwrap_or(0.0)).collect()).unwrap_or_default(),
                maneuvers: l["maneuvers"].as_array().map(|a| a.iter().map(|m| Maneuver {
                    v: m.clone(),
                    begin: m["begin_shape_index"].as_u64().unwrap_or(0) as usize,
                    dest: matches!(m["type"].as_i64(), Some(4) | Some(5) | Some(6)),
                    length_m: num(m, "length_m").unwrap_or(0.0),
                }).collect()).unwrap_or_default(),
                time_s: num(l, "time_s").unwrap_or(0.0),
                limits: l["speed_limits"].as_array().map(|a| a.iter().filter_map(|s| {
                    Some((s.get(0)?.as_f64()? as usize, s.get(1)?.as_f64()? as usize, s.get(2)?.as_f64()?))
                }).collect()).unwrap_or_default(),
                shape,
            }
        }).collect();
        Route { legs, v }
    }

    pub fn time_s(&self) -> f64 { num(&self.v, "time_s").unwrap_or(0.0) }
    pub fn length_m(&self) -> f64 { num(&self.v, "length_m").unwrap_or(0.0) }
    pub fn shape(&self) -> Vec<Pt> { self.legs.iter().flat_map(|l| l.shape.iter().cloned()).collect() }
}

/// Reads a route answer: fills `cum` and missing lengths and times, or says why it is no route.
pub fn parse(text: &str) -> Result<Value, String> {
    let mut v: Value = serde_json::from_str(text).map_err(|e| format!("the answer is not JSON: {e}"))?;
    if let Some(e) = v.get("error") {
        return Err(e.as_str().map(String::from).unwrap_or_else(|| e.to_string()));
    }
    let o = v.as_object_mut().ok_or("the answer is not a route")?;
    let mut legs = match o.get("legs") { Some(Value::Array(a)) => a.clone(), _ => Vec::new() };
    if !legs.iter().any(|l| l["shape"].as_array().map_or(false, |s| s.iter().filter_map(pt).count() >= 2)) {
        return Err("the answer holds no leg with two shape points".into());
    }
    let (mut length, mut time) = (0.0, 0.0);
    for l in legs.iter_mut() {
        let lo = match l.as_object_mut() { Some(lo) => lo, None => continue };
        let shape: Vec<Pt> = lo.get("shape").and_then(Value::as_array).map(|a| a.iter().filter_map(pt).collect()).unwrap_or_default();
        let mut cum = vec![0.0];
        for w in shape.windows(2) { let c = cum[cum.len() - 1] + metres(w[0], w[1]); cum.push(c); }
        cum.truncate(shape.len());
        let total = cum.last().cloned().unwrap_or(0.0);
        let leg_len = lo.get("length_m").and_then(Value::as_f64).unwrap_or(total);
        let mut mans = match lo.remove("maneuvers") { Some(Value::Array(a)) => a, _ => Vec::new() };
        let given: f64 = mans.iter().filter_map(|m| num(m, "time_s")).sum();
        let leg_time = lo.get("time_s").and_then(Value::as_f64).unwrap_or(if given > 0.0 { given } else { leg_len / 13.9 });
        let at = |i: &Value| cum.get(i.as_u64().unwrap_or(0) as usize).cloned().unwrap_or(total);
        for m in mans.iter_mut() {
            let ml = num(m, "length_m").unwrap_or_else(|| at(&m["end_shape_index"]) - at(&m["begin_shape_index"]));
            if let Some(mo) = m.as_object_mut() {
                mo.insert("length_m".into(), json!(ml));
                if !mo.contains_key("time_s") {
                    mo.insert("time_s".into(), json!(if total > 0.0 { leg_time * ml / total } else { 0.0 }));
                }
            }
        }
        lo.insert("shape".into(), shape.iter().map(|p| json!([p.0, p.1])).collect());
        lo.insert("cum".into(), json!(cum));
        lo.insert("maneuvers".into(), Value::Array(mans));
        lo.insert("length_m".into(), json!(leg_len));
        lo.insert("time_s".into(), json!(leg_time));
        length += leg_len;
        time += leg_time;
    }
    o.insert("legs".into(), Value::Array(legs));
    o.entry("length_m").or_insert(json!(length));
    o.entry("time_s").or_insert(json!(time));
    if let Some(Value::Array(alts)) = o.remove("alternatives") {
        let parsed: Vec<Value> = alts.iter().filter_map(|a| {
            let mut r = parse(&a.to_string()).ok()?;
            for k in ["toll", "highway", "ferry"] { r[k] = json!(a[k].as_bool().unwrap_or(false)); }
            Some(r)
        }).collect();
        o.insert("alternatives".into(), Value::Array(parsed));
    }
    Ok(v)
}
