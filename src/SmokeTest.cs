using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;

namespace Draredex.Launcher;

/// <summary>
/// DRAREDEX_SMOKE — a smoke test run inside the game page: it joins a round and walks the
/// player's body, leaving its progress in window.__msSmoke for this process to poll.
/// </summary>
public static class SmokeTest
{
    // Walks the steps in sequence: wait for the lobby, join as Assistant, wait for the body,
    // press Resist, then try each movement key until the body moves.
    public const string Script = """
    (function () {
      const log = (window.__msSmoke = { steps: [], done: false, ok: false });
      const say = (m) => { log.steps.push(m); };
      const sleep = (ms) => new Promise((r) => setTimeout(r, ms));
      const until = async (f, ms, what) => { const t0 = Date.now(); for (;;) { let v; try { v = f(); } catch (e) { v = null; } if (v) return v; if (Date.now() - t0 > ms) throw new Error('timed out: ' + what); await sleep(250); } };
      // the client's own view of the round (web/src/common/world.ts __msWorld): the player's body and where it stands
      const W = () => globalThis.__msWorld; const me = () => { const w = W(); return w && w.you >= 0 && !w.ghost ? w.me() : null; };
      const at = () => { const e = me(); return e ? [e.x, e.y, e.z] : null; };
      const key = (k, code, down) => { const t = down ? 'keydown' : 'keyup'; (document.activeElement || document.body).dispatchEvent(new KeyboardEvent(t, { key: k, code, bubbles: true })); window.dispatchEvent(new KeyboardEvent(t, { key: k, code, bubbles: true })); };
      (async () => {
        try {
          say('waiting for the lobby');
          const btn = await until(() => { const b = document.querySelector('[data-job="Assistant"]'); const st = document.querySelector('.ui-latejoin p')?.textContent || ''; return b && !/initializing/i.test(st) ? b : null; }, 300000, 'the Join Game list');
          say('joining as Assistant'); btn.click();
          await until(me, 180000, 'the player body'); await sleep(1500);
          const p0 = at(); say('spawned at ' + p0.join(','));
          document.body.focus();
          key('b', 'KeyB', true); await sleep(150); key('b', 'KeyB', false); await sleep(1500); say('pressed Resist (B) to unbuckle');
          let moved = null;
          for (const [k, c] of [['d', 'KeyD'], ['s', 'KeyS'], ['a', 'KeyA'], ['w', 'KeyW']]) { key(k, c, true); await sleep(1200); key(k, c, false); await sleep(300); const p = at(); if (p && (p[0] !== p0[0] || p[1] !== p0[1])) { moved = p; break; } }
          if (!moved) throw new Error('the body did not move with WASD');
          say('walked to ' + moved.join(','));
          log.ok = true;
        } catch (err) { log.error = String(err && err.message || err); }
        log.done = true;
      })();
    })();
    """;

    /// <summary>Poll the log the script leaves behind and say each new step; say DONE (with the
    /// script's own log verbatim) and hand the verdict to the launcher.</summary>
    public static void Watch(NativeWebView view, Action<bool> finished)
    {
        // Steps are only ever appended, so this count makes each one reported once across ticks.
        var seen = 0;
        // Dispatcher timer ticks run on the UI thread, which the web view calls need.
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        t.Tick += async (_, _) =>
        {
            string? json;
            try { json = await view.InvokeScript("JSON.stringify(window.__msSmoke || null)"); }
            catch { return; }        // the page is mid-navigation; the next tick asks again
            // "null" means the script hasn't created its log yet.
            if (string.IsNullOrEmpty(json) || json == "null") return;
            // The web view may hand the result back as a JSON-encoded string, so it is unwrapped
            // once before parsing.
            if (json.StartsWith('"')) json = JsonSerializer.Deserialize<string>(json)!;
            using var doc = JsonDocument.Parse(json);
            var steps = doc.RootElement.GetProperty("steps");
            while (seen < steps.GetArrayLength()) Report("SMOKE STEP " + steps[seen++].GetString());
            // Polling continues as long as done is false. The script's own waits are bounded at 5
            // minutes for the lobby and 3 for the body.
            if (!doc.RootElement.GetProperty("done").GetBoolean()) return;
            // Stopping first means the finished state is reported only once.
            t.Stop();
            Report("SMOKE DONE " + json);
            // Env-gated: stop here and stay alive instead of handing over the verdict.
            if (Environment.GetEnvironmentVariable("DRAREDEX_SMOKE_STAY") == "1") return;
            // False when the script failed, with its error carried in the DONE line.
            finished(doc.RootElement.GetProperty("ok").GetBoolean());
        };
        t.Start();
    }

    static void Report(string line) => Log.Info(line);
}
