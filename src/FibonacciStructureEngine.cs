/*
 * Analyze walks the bars once, from left to right, and keeps a smoothed average range (ATR) as it
 * goes. It settles confirmed setups against their stop and target, and it detects swing pivots
 * from a 21-bar window. When a close passes the current high or low level, it records a structure
 * break, and that break may open one pending wave. On later bars the pending wave is cancelled,
 * extended or confirmed. Sweep shares the pivot lists with Analyze and removes the pivots it
 * consumes. SetZone must run again whenever Extreme changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MarketExplorerWinForms {
/// <summary>محرك مشترك لإعداد الهيكل والفيبوناتشي.</summary>
internal static class FibonacciStructureEngine {

/// <summary>شمعة بتوقيت الإطلاق، من اليسار إلى اليمين.</summary>
/// <param name="Start">بداية دقيقة الشمعة.</param>
/// <param name="Open">سعر الافتتاح.</param>
/// <param name="High">أعلى سعر.</param>
/// <param name="Low">أدنى سعر.</param>
/// <param name="Close">سعر الإقفال.</param>
internal sealed record Bar(DateTime Start, double Open, double High, double Low, double Close);

/// <summary>
/// Only Confirmed setups stay in the active list; every other state marks a setup as finished.
/// </summary>
internal enum SetupState { Waiting, Near, Touched, Confirmed, Target, Stopped, Ambiguous, Cancelled }

private sealed class Pivot {
  /// <summary>
  /// Pierced stays -1 until a bar first trades beyond Price; Consumed pivots are dropped by Sweep.
  /// </summary>
  internal int Index; internal double Price; internal bool Broken; internal bool Consumed; internal int Pierced = -1;
}

/// <summary>إعداد موجة طرفية مكتملة منذ الاسترجاع الأول.</summary>
internal sealed class Setup {
  // Side=1: بداية قاع واستجابة صعودية؛ Side=-1: بداية قمة واستجابة هبوطية.
  // Fib(0.382/0.5/0.618/0.786) من النهاية باتجاه البداية.
  internal int Side, Born; internal double Origin, Extreme, Level, ZoneLow, ZoneHigh, Entry, Stop, Target, RewardRisk;
  internal SetupState State; internal bool Touched;
  /// <summary>
  /// Example: Side=1, Origin=100, Extreme=120, ratio 0.5 gives 120 - 20*0.5 = 110, a level measured
  /// back from the extreme.
  /// </summary>
  internal double Fib(double ratio) => Extreme - Side * Math.Abs(Extreme - Origin) * ratio;
  /// <summary>
  /// Both stay -1 until the setup is confirmed or closed.
  /// </summary>
  internal int Signal = -1, Finished = -1;
  internal string BreakKind = "", Trigger = "", Detail = "";
}

/// <summary>يحلل كل الشموع المغلقة من اليسار إلى اليمين ويبني قمماً وقيعاناً.</summary>
internal static List<Setup> Analyze(
  Bar[] bars, double minRewardRisk, CancellationToken token) {
  // all collects every setup that is created; active holds only confirmed setups whose stop or
  // target is still open.
  var all = new List<Setup>(); var active = new List<Setup>();
  var highs = new List<Pivot>(); var lows = new List<Pivot>();
  Pivot? lastHigh = null, lastLow = null, structure = null;
  Setup? wave = null;
  // state is 0 before the first break, 1 after a bullish break and -1 after a bearish one;
  // lastSignal starts at -5 so the five-bar signal gap never blocks the first bar.
  int state = 0, lastSignal = -5; double atr = 0;
  for (int k = 0; k < bars.Length; k++) {
    token.ThrowIfCancellationRequested();
    var b = bars[k]; var prior = bars[Math.Max(0, k - 1)];
    var range = Math.Max(b.High - b.Low, Math.Max(
      b.High - prior.Close, prior.Close - b.Low));
    // The first 14 bars add range/14 each, so by k=13 atr is their simple mean; after that it uses
    // Wilder smoothing, (13*old + new)/14.
    atr = k < 14 ? atr + range / 14 : (atr * 13 + range) / 14;

    foreach (var t in active) {
      bool stop = t.Side == 1 ? b.Low <= t.Stop : b.High >= t.Stop,
        target = t.Side == 1 ? b.High >= t.Target : b.Low <= t.Target;
      // When a bar reaches both stop and target, the order inside the bar is unknown, so the setup
      // is marked Ambiguous; after 80 bars with neither, it is cancelled.
      if (stop && target) t.State = SetupState.Ambiguous; else if (stop) t.State = SetupState.Stopped;
      else if (target) t.State = SetupState.Target; else if (k - t.Signal >= 80) t.State = SetupState.Cancelled;
      if (t.State != SetupState.Confirmed) t.Finished = k;
    }
    active.RemoveAll(x => x.Finished >= 0);
    // Warm-up: the swing test below needs 20 earlier bars.
    if (k < 20 || atr <= 0) continue;

    // A pivot is confirmed 10 bars late at the centre of bars k-20..k; ties count against it only
    // on the right, so among equal highs the rightmost one qualifies.
    var center = k - 10;
    bool swingHigh = true, swingLow = true;
    for (int j = k - 20; j <= k; j++) {
      if (j == center) continue;
      swingHigh &= bars[center].High >= bars[j].High && (j < center || bars[center].High > bars[j].High);
      swingLow &= bars[center].Low <= bars[j].Low && (j < center || bars[center].Low < bars[j].Low);
    }
    // A swing high must stand at least half an ATR above the last low, which filters out small
    // swings.
    if (swingHigh && (lastLow == null || bars[center].High - lastLow.Price >= .5 * atr))
      highs.Add(lastHigh = new Pivot { Index = center, Price = bars[center].High });
    if (swingLow && (lastHigh == null || lastHigh.Price - bars[center].Low >= .5 * atr))
      lows.Add(lastLow = new Pivot { Index = center, Price = bars[center].Low });

    bool recentHighSweep = Sweep(highs, b, k, true), recentLowSweep = Sweep(lows, b, k, false);
    // After a bearish break, the bullish break level is the structure pivot (the wave's origin
    // high) rather than the latest swing high; the same applies in mirror for lows.
    Pivot? high = state == -1 ? structure : lastHigh, low = state == 1 ? structure : lastLow;
    bool bullish = high != null && (state == -1 || !high.Broken) && b.Close > high.Price,
      bearish = low != null && (state == 1 || !low.Broken) && b.Close < low.Price;

    // A bar that breaks both sides, or neither, goes to the else branch.
    if (bullish != bearish) {
      int side = bullish ? 1 : -1; var level = bullish ? high! : low!;
      // The first break is INITIAL, a break in the current direction is BOS, and a reversal is
      // CHoCH.
      string kind = state == 0 ? "INITIAL" : state == side ? "BOS" : "CHoCH";
      if (lastHigh != null && b.Close > lastHigh.Price) lastHigh.Broken = true;
      if (lastLow != null && b.Close < lastLow.Price) lastLow.Broken = true;
      if (wave != null) { wave.State = SetupState.Cancelled; wave.Detail = "ظهر كسر هيكلي أحدث"; wave.Finished = k; wave = null; }
      // المنشأ هو أدنى قاع (أو أعلى قمة) بين المستوى المكسور وشمعة الكسر،
      // ويشمل CHoCH شمعة المستوى نفسها.
      var start = Math.Clamp(
        level.Index + (kind == "CHoCH" ? 0 : 1), Math.Max(0, k - 500), k);
      int extremeAt = k; double origin = bullish ? b.Low : b.High;
      // The origin starts at the break bar's own low (or high) and moves to the most extreme bar
      // in the window.
      for (int q = start; q < k; q++) {
        double probe = bullish ? bars[q].Low : bars[q].High;
        if (side * (probe - origin) < 0) { origin = probe; extremeAt = q; }
      }
      double extreme = bullish ? b.High : b.Low;
      // The extreme runs from the origin bar through the break bar.
      for (int q = extremeAt; q < k; q++) extreme = bullish ? Math.Max(extreme, bars[q].High) : Math.Min(extreme, bars[q].Low);
      structure = new Pivot { Price = origin, Index = extremeAt };
      // An INITIAL break only sets the state; a setup needs an extreme beyond the origin.
      state = side; if (kind != "INITIAL" && side * (extreme - origin) > 0)
        all.Add(wave = new Setup { Side = side, Origin = origin, Extreme = extreme,
          Level = level.Price, BreakKind = kind, Born = k, Detail = "بانتظار الرجوع" });
      if (wave != null) SetZone(wave);
    } else {
      // Here bullish equals bearish, so a bar that breaks both sides is skipped.
      if (wave == null || bullish && bearish) continue;
      var t = wave; double extreme = t.Side == 1 ? b.High : b.Low;
      // The wave is dropped if the close goes back past the origin, or if more than 80 bars pass
      // without a signal.
      if (t.Side * (b.Close - t.Origin) < 0 || k - t.Born > 80) {
        t.State = SetupState.Cancelled; t.Detail = k - t.Born > 80 ? "انتهت مهلة الرصد" : "كسر بداية الموجة";
        t.Finished = k; wave = null; continue;
      }
      // A new extreme restarts the wait for a pullback and moves the zone.
      if (t.Side * (extreme - t.Extreme) > 0) {
        t.Extreme = extreme; t.Touched = false; t.State = SetupState.Waiting;
        t.Detail = "امتدت الموجة · بانتظار الرجوع"; SetZone(t); continue;
      }
      bool inside = b.Low <= t.ZoneHigh && b.High >= t.ZoneLow;
      t.Touched |= inside;
      double distance = Math.Max(0, Math.Max(t.ZoneLow - b.Close, b.Close - t.ZoneHigh));
      // Touched stays set once reached; before that, a close within 0.3 ATR of the zone counts as
      // Near.
      t.State = !t.Touched ? distance <= .3 * atr ? SetupState.Near : SetupState.Waiting : SetupState.Touched;
      bool side = t.Side * (b.Close - t.Origin) >= 0 && t.Side * (t.Extreme - b.Close) >= 0,
        fib = new[] { 0.382, .5, .618, .786 }.Any(r => Reclaims(b, t.Fib(r), t.Side, .3 * atr));
      // For a bullish setup, a rejected sweep of highs counts against it and a rejected sweep of
      // lows supports it.
      bool opposite = t.Side == 1 ? recentHighSweep : recentLowSweep,
        candle = t.Side == 1 ? recentLowSweep : recentHighSweep,
        engulf = t.Side * (b.Close - b.Open) > 0 && t.Side * (prior.Close - prior.Open) < 0
        && t.Side * (b.Open - prior.Close) <= 0 && t.Side * (b.Close - prior.Open) >= 0
        && (b.Open != prior.Close || b.Close != prior.Open),
        chocH = t.BreakKind == "CHoCH" && Reclaims(b, t.Level, t.Side, .3 * atr);
      // Example: Side=1, close 110, low 108, origin 100, atr 2 gives stop 99.8, target 115, risk
      // 10.2 and a reward-to-risk of about 0.49.
      double stop = t.Side == 1 ? Math.Min(t.Origin, b.Low) - .1 * atr : Math.Max(t.Origin, b.High) + .1 * atr;
      double target = b.Close + t.Side * 2.5 * atr;
      var riskDistance = t.Side * (b.Close - stop);
      t.RewardRisk = riskDistance > 0 ? Math.Abs(target - b.Close) / riskDistance : 0;
      // Checks run in order and the first failure becomes Detail; an empty Detail means every
      // condition is met.
      t.Detail = !t.Touched ? "بانتظار لمس المنطقة"
        : !(inside && side && fib) ? "بانتظار توافق منطقة الرجوع وفيبوناتشي"
        : opposite ? "اجتياح سيولة معاكس"
        : !(candle || engulf || chocH) ? "بانتظار محفّز تأكيد"
        : k - lastSignal < 5 ? "فاصل الإشارات"
        : riskDistance <= 0 || stop <= 0 || target <= 0 ? "مستويات المخاطرة غير صالحة"
        : t.RewardRisk < minRewardRisk ? "العائد إلى المخاطرة أقل من الحد" : "";
      if (t.Detail != "") continue;
      t.Entry = b.Close; t.Stop = stop; t.Target = target;
      t.Signal = k; t.Trigger = string.Join(" + ", new[] {
        chocH ? "استعادة CHoCH" : "", candle ? "اجتياح سيولة" : "",
        engulf ? "شمعة ابتلاعية" : "" }.Where(x => x.Length > 0));
      // Clearing wave means the next setup needs a new structure break.
      t.State = SetupState.Confirmed; lastSignal = k; active.Add(t); wave = null;
    }
  }
  return all;
}

/// <summary>
/// The bar must reach within the tolerance of the level, close on the setup's side of it, and have
/// a body that is not against the setup's direction.
/// </summary>
static bool Reclaims(Bar b, double level, int side, double tolerance) =>
  b.Low <= level + tolerance && b.High >= level - tolerance
  && side * (b.Close - level) > 0 && side * (b.Close - b.Open) >= 0;

static void SetZone(Setup t) {
  // The zone lies between the 0.5 and 0.786 retracements; Min and Max handle both Side values.
  double a = t.Fib(.5), b = t.Fib(.786);
  t.ZoneLow = Math.Min(a, b); t.ZoneHigh = Math.Max(a, b);
}

/// <summary>
/// A rejection counts only on the bar that first pierces the pivot or on the bar after it; after
/// that, the pivot is consumed with no signal. Returns true if any pivot was rejected on this bar.
/// </summary>
static bool Sweep(List<Pivot> pivots, Bar b, int index, bool high) {
  bool accepted = false;
  foreach (var p in pivots) {
    if (p.Consumed) continue;
    bool pierced = high ? b.High > p.Price : b.Low < p.Price,
      rejected = high ? b.Close < p.Price : b.Close > p.Price;
    if (pierced && p.Pierced < 0) p.Pierced = index;
    if (p.Pierced < 0) continue;
    bool staleSweep = index - p.Pierced >= 2;
    if (!staleSweep && rejected) { accepted = true; p.Consumed = true; }
    else if (staleSweep) p.Consumed = true;
  }
  pivots.RemoveAll(p => p.Consumed);
  return accepted;
}
}
}
