/*
 * Runs a first-person walk or flight in one Rhino viewport. The constructor records the viewport's
 * projection, camera, name, display mode, construction plane and axis flags. Run switches to a
 * shaded perspective view, installs keyboard and mouse hooks for the UI thread and starts a 60 Hz
 * timer. It then loops on a GetPoint prompt whose options edit the shared WalkSettings. Each Tick
 * turns key state, wheel notches and the drag into position and yaw / pitch changes, and Apply
 * puts the camera and body there. Dispose removes the hooks and puts back everything that was
 * recorded.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Point = Rhino.Geometry.Point3d;

namespace Obvitix.Tools.Rhino {
  // A walk through the model: yaw / pitch head, WASD (+ arrows) move, mouse drag looks, Shift runs,
  // Q / E rise / sink (fly), F toggles walk / fly, wheel changes the lens (Shift the speed), V saves the
  // view as a named view, Esc / Enter / right click ends. The viewport comes back untouched: the keys
  // and the mouse wheel are eaten in their hooks and the drag belongs to the walk, so nothing reaches
  // Rhino and the command line.
  internal sealed class WalkSession : IDisposable {
    const int WH_KEYBOARD = 2, WH_MOUSE = 7, WM_MOUSEWHEEL = 0x20a;
    const int VK_LBUTTON = 0x01, VK_RBUTTON = 0x02, VK_MBUTTON = 0x04, VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12;
    const int VK_PRIOR = 0x21, VK_NEXT = 0x22, VK_LEFT = 0x25, VK_UP = 0x26, VK_RIGHT = 0x27, VK_DOWN = 0x28;
    const int VK_A = 0x41, VK_D = 0x44, VK_E = 0x45, VK_F = 0x46, VK_Q = 0x51, VK_S = 0x53, VK_V = 0x56, VK_W = 0x57;
    delegate IntPtr HookProc(int code, IntPtr w, IntPtr l);
    const string Exit = "exit", Refresh = "refresh";
    /// <summary>
    /// Esc and Enter are not in this list, so they still reach the prompt and end it.
    /// </summary>
    static readonly int[] Eaten = {
      VK_W, VK_A, VK_S, VK_D, VK_Q, VK_E, VK_F, VK_V, VK_LEFT, VK_UP, VK_RIGHT, VK_DOWN, VK_PRIOR, VK_NEXT
    };

    readonly RhinoDoc doc;
    readonly RhinoView view;
    readonly RhinoViewport vp;
    readonly WalkSettings set;
    readonly WalkGround ground;
    /// <summary>
    /// Converts millimetres to model units; Eye and the step distance both multiply by it.
    /// </summary>
    readonly double mm;
    readonly WalkBody body;
    readonly WalkMouse mouse;
    readonly UITimer timer = new UITimer { Interval = 1.0 / 60 };
    readonly Stopwatch clock = Stopwatch.StartNew();
    readonly uint pid = (uint)Process.GetCurrentProcess().Id;
    /// <summary>
    /// These fields keep the delegates given to SetWindowsHookEx referenced for as long as the
    /// session lives, so the garbage collector can't free them while native code still calls them.
    /// </summary>
    readonly HookProc keyProc, mouseProc;
    IntPtr keyHook, mouseHook;

    // the state the walk hands back
    readonly ViewportInfo savedInfo;
    readonly Point savedLoc, savedTarget;
    readonly Vector3d savedUp;
    readonly string savedName;
    readonly DisplayModeDescription savedMode;
    readonly ConstructionPlane savedCPlane;
    readonly bool savedGrid, savedAxes, savedWorld;

    /// <summary>
    /// x, y, z is the eye in model units, and gz is the floor height under the foot in walk mode.
    /// yaw is in degrees; Apply converts it with PI / 180.
    /// </summary>
    double x, y, z, yaw, pitch, gz;
    double lastT;
    /// <summary>
    /// The raw wheel delta gathered by the mouse hook; Tick uses it up in whole notches of 120.
    /// </summary>
    int wheel;
    /// <summary>
    /// dirty makes the next Apply move the camera. prevF and prevV hold the last key state so F and
    /// V act once per press.
    /// </summary>
    bool dirty = true, running, disposed, prevF, prevV, exitAsked;
    /// <summary>
    /// Set only while a prompt is waiting, which lets Post know whether a message has somewhere to
    /// go.
    /// </summary>
    GetPoint current;
    /// <summary>
    /// 0 means no drag, 1 is the left button, 2 the right and 3 any other button.
    /// </summary>
    internal int dragButton;
    POINT lastMouse;
    /// <summary>
    /// Pixels moved (|dx| + |dy|) during the drag; it tells a right-click tap from a right drag.
    /// </summary>
    double dragTravel;

    [StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }
    /// <summary>
    /// Follows the Win32 layout; the high word of mouseData carries the wheel delta.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct MOUSEHOOKSTRUCTEX { public POINT pt; public IntPtr hwnd; public uint hit; public IntPtr extra; public uint mouseData; }
    [DllImport("user32.dll")] static extern IntPtr SetWindowsHookEx(int id, HookProc fn, IntPtr mod, uint thread);
    [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr w, IntPtr l);
    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT p);

    bool Fly => set.Mode == 1;
    double Eye => set.EyeHeight * mm;
    /// <summary>
    /// Built from the current eye height on each use, so a new eye height applies at once.
    /// </summary>
    WalkRules Rules => WalkRules.ForEye(Eye);

    public WalkSession(RhinoDoc doc, RhinoView view, WalkSettings set, WalkGround ground, Point foot,
                       double yaw, double mm) {
      this.doc = doc; this.view = view; this.set = set; this.ground = ground; this.mm = mm;
      this.yaw = yaw;
      vp = view.ActiveViewport;
      // The foot starts on the picked point and the eye sits Eye above it. For example, foot z 0,
      // eye height 1600 and mm 0.001 give z 1.6.
      x = foot.X; y = foot.Y; gz = foot.Z; z = gz + Eye;
      savedInfo = new ViewportInfo(vp);
      savedLoc = vp.CameraLocation; savedTarget = vp.CameraTarget; savedUp = vp.CameraUp;
      savedName = vp.Name; savedMode = vp.DisplayMode; savedCPlane = vp.GetConstructionPlane();
      savedGrid = vp.ConstructionGridVisible; savedAxes = vp.ConstructionAxesVisible; savedWorld = vp.WorldAxesVisible;
      body = new WalkBody(mm);
      body.ViewportId = vp.Id;
      body.Show = set.Body;
      mouse = new WalkMouse(this);
      keyProc = KeyHook; mouseProc = MouseHook;
    }

    public Guid ViewportId => vp.Id;

    public void Run() {
      // Each change is wrapped on its own, so one that throws doesn't stop the ones after it.
      Try(() => vp.ChangeToPerspectiveProjection(true, set.Lens));
      Try(() => {
        var dm = vp.DisplayMode;
        // Only wireframe (or no mode) is swapped for shaded; any other display mode stays.
        if (dm == null || dm.Id == DisplayModeDescription.WireframeId) {
          var shaded = DisplayModeDescription.GetDisplayMode(DisplayModeDescription.ShadedId);
          if (shaded != null) vp.DisplayMode = shaded;
        }
      });
      Try(() => vp.ConstructionGridVisible = false);
      Try(() => vp.ConstructionAxesVisible = false);
      Try(() => vp.WorldAxesVisible = false);
      // Puts the recorded name back if the changes above left a different one.
      Try(() => { if (vp.Name != savedName) vp.Name = savedName; });

      running = true;
      body.Enabled = true; mouse.Enabled = true;
      // The hooks are tied to this thread id, so they see only this thread's input.
      uint tid = 0; Try(() => tid = GetCurrentThreadId());
      Try(() => keyHook = SetWindowsHookEx(WH_KEYBOARD, keyProc, IntPtr.Zero, tid));
      Try(() => mouseHook = SetWindowsHookEx(WH_MOUSE, mouseProc, IntPtr.Zero, tid));
      // Only a missing keyboard hook is reported; without the mouse hook the wheel simply reaches
      // Rhino.
      if (keyHook == IntPtr.Zero)
        RhinoApp.WriteLine("Walk: keyboard hook not set; letters may reach the command line");
      // Guard prints an exception's message instead of letting it escape the timer handler.
      timer.Elapsed += (s, e) => Guard(Tick);
      lastT = clock.Elapsed.TotalSeconds;
      // Places the camera once before the first tick, whatever the dirty state.
      Apply(true);
      timer.Start();
      RhinoApp.WriteLine(Kit.Lang.T(
        "Walk: WASD・矢印 移動 / ドラッグ 見回す / Shift 速く / F 歩く・飛ぶ / Q E 上下 (飛ぶ) / V ビュー保存 / ホイール レンズ (Shift+ホイール 速さ) / Esc・Enter・右クリック 終わる",
        "Walk: WASD / arrows move, drag looks, Shift faster, F walk / fly, Q E up / down (fly), V saves the view, wheel lens (Shift + wheel speed), Esc / Enter / right click ends"));

      // The command prompt: its options change the settings; the walk's own messages and picked points
      // keep it going.
      while (!exitAsked) {
        // A new GetPoint is made on each pass, so the prompt text and option defaults show the
        // current settings.
        var gp = new GetPoint();
        gp.SetCommandPrompt(Fly ? Kit.Lang.T("飛ぶ (V = ビュー保存, Esc = 終わる)", "Fly (V = save view, Esc = end)")
                                : Kit.Lang.T("歩く (V = ビュー保存, Esc = 終わる)", "Walk (V = save view, Esc = end)"));
        gp.AcceptNothing(true);
        gp.AcceptCustomMessage(true);
        gp.PermitObjectSnap(false);
        var modeOpt = gp.AddOptionList("Mode", (System.Collections.Generic.IEnumerable<string>)WalkSettings.Modes, set.Mode);
        var bodyOpt = new OptionToggle(set.Body, "No", "Yes");
        gp.AddOptionToggle("Body", ref bodyOpt);
        // The defaults shown are rounded: eye height to whole mm, lens to 0.1 and speed to 0.01.
        var eyeOpt = new OptionDouble(Math.Round(set.EyeHeight), WalkSettings.MinEye, WalkSettings.MaxEye);
        gp.AddOptionDouble("EyeHeight", ref eyeOpt, Kit.Lang.T("目の高さ (mm)", "Eye height (mm)"));
        var lensOpt = new OptionDouble(Math.Round(set.Lens, 1), WalkSettings.MinLens, WalkSettings.MaxLens);
        gp.AddOptionDouble("Lens", ref lensOpt, Kit.Lang.T("レンズ (mm)", "Lens (mm)"));
        var speedOpt = new OptionDouble(Math.Round(set.Speed, 2), WalkSettings.MinSpeed, WalkSettings.MaxSpeed);
        gp.AddOptionDouble("Speed", ref speedOpt, Kit.Lang.T("速さ (m/s)", "Speed (m/s)"));
        var viewOpt = gp.AddOption("SaveView");
        current = gp;
        GetResult res;
        // current points at the prompt only during Get, and the finally clears it even if Get
        // throws.
        try { res = gp.Get(); } finally { current = null; }
        if (res == GetResult.Option) {
          var opt = gp.Option();
          // SaveView is handled before any option values are read back, so it leaves the settings
          // alone.
          if (opt != null && opt.Index == viewOpt) { SaveView(); continue; }
          if (opt != null && opt.Index == modeOpt && opt.CurrentListOptionIndex != set.Mode) {
            set.Mode = opt.CurrentListOptionIndex; ModeChanged(); }
          // Any option pick copies every toggle and number back, because the prompt updates them
          // in place through ref.
          set.Body = bodyOpt.CurrentValue;
          var oldEye = set.EyeHeight;
          set.EyeHeight = eyeOpt.CurrentValue;
          set.Lens = lensOpt.CurrentValue;
          set.Speed = speedOpt.CurrentValue;
          set.Clean(); set.Save();
          body.Show = set.Body;
          // In walk mode a new eye height keeps the foot on gz and moves the eye. In fly mode z
          // stays where it is.
          if (!Fly && set.EyeHeight != oldEye) z = gz + Eye;
          dirty = true;
          continue;
        }
        // the walk's own message (F, wheel) builds the prompt again with the new values; a picked point
        // goes on as well
        if (res == GetResult.CustomMessage && Refresh.Equals(gp.CustomMessage())) continue;
        if (res == GetResult.Point) continue;
        break; // cancel, exit, and a blank answer (Enter / space / right click)
      }
    }

    /// <summary>
    /// The disposed flag makes a second call do nothing. Setting running false first makes the
    /// hooks and Tick stop acting during the teardown.
    /// </summary>
    public void Dispose() {
      if (disposed) return;
      disposed = true;
      running = false;
      Try(() => timer.Stop());
      Try(() => timer.Dispose());
      Try(() => { if (keyHook != IntPtr.Zero) UnhookWindowsHookEx(keyHook); keyHook = IntPtr.Zero; });
      Try(() => { if (mouseHook != IntPtr.Zero) UnhookWindowsHookEx(mouseHook); mouseHook = IntPtr.Zero; });
      Try(() => mouse.Enabled = false);
      Try(() => body.Enabled = false);
      // The projection comes back from the recorded ViewportInfo, then the camera location, target
      // and up are set again from the saved values.
      Try(() => vp.SetViewProjection(savedInfo, true));
      Try(() => vp.SetCameraLocations(savedTarget, savedLoc));
      Try(() => vp.CameraUp = savedUp);
      // The display mode is reassigned only when it differs from the recorded one.
      Try(() => { if (savedMode != null && vp.DisplayMode?.Id != savedMode.Id) vp.DisplayMode = savedMode; });
      Try(() => { if (savedCPlane != null) vp.SetConstructionPlane(savedCPlane); });
      Try(() => vp.ConstructionGridVisible = savedGrid);
      Try(() => vp.ConstructionAxesVisible = savedAxes);
      Try(() => vp.WorldAxesVisible = savedWorld);
      Try(() => { if (vp.Name != savedName) vp.Name = savedName; });
      Try(() => StatusBar.ClearMessagePane());
      Try(() => view.Redraw());
    }

    // Back in walk mode the foot drops to the floor under the current spot, or to the closest point of
    // the ground when there is none below.
    void ModeChanged() {
      if (!Fly) {
        // Looks for a floor below the foot, starting Rules.StepUp above it; NaN means none was
        // found.
        var f = ground.Floor(x, y, z - Eye + Rules.StepUp);
        if (double.IsNaN(f)) {
          // With nothing below, the foot moves sideways to the closest ground point. If there is
          // none, f = z - Eye keeps the foot at its present height.
          var p = ground.Closest(new Point(x, y, z - Eye));
          if (p.IsValid) {
            x = p.X; y = p.Y;
            // The floor at that point is searched from Rules.Tol above it, and the point's own Z
            // is used if that search also finds nothing.
            f = ground.Floor(x, y, p.Z + Rules.Tol);
            if (double.IsNaN(f)) f = p.Z;
          } else f = z - Eye;
        }
        gz = f;
        z = gz + Eye;
      }
      dirty = true;
    }

    // Saves the viewport's current viewpoint as a named view.
    void SaveView() {
      // Forces the camera to the latest pose before the named view is taken from the viewport.
      Apply(true);
      var names = new System.Collections.Generic.List<string>();
      for (int i = 0; i < doc.NamedViews.Count; i++) names.Add(doc.NamedViews[i].Name);
      var name = WalkCore.NextViewName(names, "Walk");
      // Add returns a negative index on failure, and the message below depends on that.
      var idx = doc.NamedViews.Add(name, vp.Id);
      var msg = idx >= 0 ? string.Format(Kit.Lang.T("ビューを保存しました: {0}", "View saved: {0}"), name)
                         : Kit.Lang.T("ビューを保存できませんでした", "The view could not be saved");
      RhinoApp.WriteLine("Walk: " + msg);
      Try(() => StatusBar.SetMessagePane(msg));
    }

    // Ends the prompt that is running (or remembers that it should have ended).
    void Post(string what) {
      if (what == Exit) exitAsked = true;
      // Get then returns CustomMessage. Refresh goes through the continue test, while Exit doesn't
      // match it and falls to break.
      if (current != null) Try(() => GetPoint.PostCustomMessage(what));
    }

    // Key state read asynchronously: the eaten keys never reach the window, so the message-based key
    // state doesn't follow them.
    static bool Down(int key) => (GetAsyncKeyState(key) & 0x8000) != 0;

    /// <summary>
    /// True only when the foreground window belongs to this process; Tick pauses input when it is
    /// false.
    /// </summary>
    bool Foreground() {
      var h = GetForegroundWindow();
      if (h == IntPtr.Zero) return false;
      uint p; GetWindowThreadProcessId(h, out p);
      return p == pid;
    }

    IntPtr KeyHook(int code, IntPtr w, IntPtr l) {
      try {
        // For a keyboard hook, w holds the virtual-key code. With Ctrl or Alt held the key goes
        // through, so shortcuts still reach Rhino. A nonzero return stops the key there.
        if (code >= 0 && running && Array.IndexOf(Eaten, (int)w.ToInt64()) >= 0
            && !Down(VK_CONTROL) && !Down(VK_MENU)) {
          return (IntPtr)1; // eaten: the view and Rhino's command line never see it
        }
      } catch { }
      // Keys that are not eaten, and any exception above, pass on to the next hook.
      return CallNextHookEx(IntPtr.Zero, code, w, l);
    }

    // Swallows the wheel over the view and keeps its notches for the tick, so Rhino doesn't act on the
    // scroll.
    IntPtr MouseHook(int code, IntPtr w, IntPtr l) {
      try {
        if (code >= 0 && running && w.ToInt64() == WM_MOUSEWHEEL) {
          var ms = (MOUSEHOOKSTRUCTEX)Marshal.PtrToStructure(l, typeof(MOUSEHOOKSTRUCTEX));
          // Only a wheel turn over the walk's view is swallowed; elsewhere the wheel acts as
          // usual.
          if (view.ScreenRectangle.Contains(ms.pt.X, ms.pt.Y)) {
            // The cast to short keeps the sign: one notch forward adds 120 and one notch back
            // subtracts 120.
            wheel += (short)((ms.mouseData >> 16) & 0xFFFF);
            return (IntPtr)1;
          }
        }
      } catch { }
      return CallNextHookEx(IntPtr.Zero, code, w, l);
    }

    /// <summary>
    /// Ignores a second button during a drag. It records the cursor so the first tick measures
    /// movement from the press point.
    /// </summary>
    internal void BeginDrag(int button) {
      if (!running || dragButton != 0) return;
      GetCursorPos(out lastMouse);
      dragButton = button;
      dragTravel = 0;
    }

    void Tick() {
      if (!running || disposed) return;
      double now = clock.Elapsed.TotalSeconds;
      // dt is clamped to 0–0.1 s, so after a stall of 0.5 s the walk moves only 0.1 s worth.
      double dt = Math.Min(0.1, Math.Max(0, now - lastT));
      lastT = now;

      // While another application has focus, the drag, F / V state and wheel are dropped. Apply
      // still runs, so settings changes made elsewhere are shown.
      if (!Foreground()) { dragButton = 0; prevF = prevV = false; wheel = 0; Apply(false); return; }

      bool shift = Down(VK_SHIFT);
      // Ctrl or Alt blocks F, V and movement, matching the keys the hook lets through.
      bool banned = Down(VK_CONTROL) || Down(VK_MENU);

      // F / V fire once per press
      bool f = Down(VK_F) && !banned;
      // The mode flips only on a new press. ModeChanged puts the foot on the floor, and Refresh
      // rebuilds the prompt with the new mode.
      if (f && !prevF) { set.Mode = Fly ? 0 : 1; ModeChanged(); set.Save(); Post(Refresh); }
      prevF = f;
      bool v = Down(VK_V) && !banned;
      if (v && !prevV) SaveView();
      prevV = v;

      // Integer division keeps the leftover: a wheel total of 250 gives click 2 with 10 left over,
      // and -130 gives -1 with -10 left over.
      int click = wheel / 120; wheel -= click * 120;
      if (click != 0) {
        // Each notch multiplies the speed by 1.25; two notches up from 1.4 m/s give 2.1875 before
        // Clean.
        if (shift) set.Speed *= Math.Pow(1.25, click);
        else set.Lens = WalkCore.LensStep(set.Lens, click);
        set.Clean(); set.Save();
        dirty = true;
        Post(Refresh);
        Try(() => StatusBar.SetMessagePane(shift
          ? string.Format(Kit.Lang.T("速さ {0} m/s", "Speed {0} m/s"), set.Speed.ToString("0.0"))
          : string.Format(Kit.Lang.T("レンズ {0} mm", "Lens {0} mm"), Math.Round(set.Lens))));
      }

      if (dragButton != 0) {
        // Maps the drag button to the key code polled below.
        int vk = dragButton == 1 ? VK_LBUTTON : dragButton == 2 ? VK_RBUTTON : VK_MBUTTON;
        POINT m; GetCursorPos(out m);
        double dx = m.X - lastMouse.X, dy = m.Y - lastMouse.Y;
        lastMouse = m;
        dragTravel += Math.Abs(dx) + Math.Abs(dy);
        // the turn per pixel follows the field of view, so a long lens turns slower
        double per = 0.2 * WalkCore.Fov(set.Lens) / 40;
        // Moving the mouse right lowers yaw and moving it down lowers pitch; pitch passes through
        // ClampPitch.
        if (dx != 0 || dy != 0) { yaw -= dx * per; pitch = WalkCore.ClampPitch(pitch - dy * per); dirty = true; }
        // The release is found by polling, because WalkMouse cancels the up event.
        if (!Down(vk)) {
          bool tap = dragButton == 2 && dragTravel < 5;
          dragButton = 0;
          // The return skips the movement and Apply for this tick.
          if (tap) { Post(Exit); return; } // a right click without a drag ends
        }
      }

      // Each axis is -1, 0 or +1, and keys that push opposite ways cancel out.
      double fwd = (Down(VK_W) || Down(VK_UP) ? 1 : 0) - (Down(VK_S) || Down(VK_DOWN) ? 1 : 0);
      double side = (Down(VK_D) || Down(VK_RIGHT) ? 1 : 0) - (Down(VK_A) || Down(VK_LEFT) ? 1 : 0);
      double rise = (Down(VK_Q) || Down(VK_PRIOR) ? 1 : 0) - (Down(VK_E) || Down(VK_NEXT) ? 1 : 0);
      if (banned) fwd = side = rise = 0;
      // In walk mode Q / E alone don't move anything.
      if (fwd != 0 || side != 0 || (Fly && rise != 0)) {
        // The distance is speed in m/s × 1000 mm/m × mm × dt, tripled with Shift. For example, 1.4
        // m/s with mm 1 at 1/60 s gives about 23.3 units, or 70 with Shift.
        double dist = set.Speed * 1000 * mm * dt * (shift ? 3 : 1);
        var step = WalkCore.Step(yaw, pitch, fwd, side, rise, Fly, dist);
        if (Fly) {
          x += step.X; y += step.Y; z += step.Z;
          dirty = true;
        } else {
          // WalkMove.Step updates x, y and gz through ref; only a result of 0 or more marks the
          // view dirty.
          if (WalkMove.Step(ground, Rules, ref x, ref y, ref gz, step.X, step.Y) >= 0) {
            dirty = true;
          }
          // z is worked out again from gz, so the eye follows the floor height.
          z = gz + Eye;
        }
      }
      Apply(false);
    }

    // Moves the camera to the head and the body to its feet.
    void Apply(bool force) {
      var loc = new Point(x, y, z);
      var d = WalkCore.Dir(yaw, pitch);
      var dir = new Vector3d(d.X, d.Y, d.Z);
      // The tolerance grows with the unit scale: mm 1 gives 1e-3, and mm 0.001 gives 1e-6.
      bool unchanged = vp.IsPerspectiveProjection
        && vp.CameraLocation.EpsilonEquals(loc, 1e-6 * Math.Max(1, mm * 1000))
        && vp.CameraDirection.IsParallelTo(dir, 1e-4) == 1
        && Math.Abs(vp.Camera35mmLensLength - set.Lens) <= 1e-6;
      // When none of force, dirty or a camera change applies, the redraw is skipped, so idle ticks
      // cost little.
      if (!force && !dirty && unchanged) return;
      if (!vp.IsPerspectiveProjection) vp.ChangeToPerspectiveProjection(true, set.Lens);
      var u = WalkCore.Up(yaw, pitch);
      // The target goes ten eye heights ahead along the view direction; the target comes first in
      // this call.
      vp.SetCameraLocations(loc + dir * (10 * Eye), loc);
      vp.CameraUp = new Vector3d(u.X, u.Y, u.Z);
      if (Math.Abs(vp.Camera35mmLensLength - set.Lens) > 1e-6) vp.Camera35mmLensLength = set.Lens;
      body.Show = set.Body;
      // Applied from the right: the scale comes first (eye height 1600 gives 1600 / 1750 ≈ 0.914),
      // then the yaw turn about Z, then the move to the foot point.
      body.Place = Transform.Translation(new Vector3d(x, y, z - Eye)) *
                   Transform.Rotation(yaw * Math.PI / 180, Vector3d.ZAxis, Point.Origin) *
                   Transform.Scale(Point.Origin, set.EyeHeight / 1750);
      dirty = false;
      view.Redraw();
    }

    /// <summary>
    /// Try ignores every exception; Guard prints the message to the command line.
    /// </summary>
    static void Try(Action a) { try { a(); } catch { } }
    static void Guard(Action a) { try { a(); } catch (Exception ex) { RhinoApp.WriteLine("Walk: " + ex.Message); } }
  }

  // Swallows mouse button down, move and up inside the walk's own viewport: the drag belongs to the
  // walk, and nothing else acts on a drag, a right click, or a release.
  internal sealed class WalkMouse : MouseCallback {
    readonly WalkSession s;
    public WalkMouse(WalkSession s) { this.s = s; }

    /// <summary>
    /// Any exception here counts as not the walk's viewport.
    /// </summary>
    bool Mine(MouseCallbackEventArgs e) {
      try { return e?.View != null && e.View.ActiveViewportID == s.ViewportId; } catch { return false; }
    }

    protected override void OnMouseDown(MouseCallbackEventArgs e) {
      try { if (!Mine(e)) return; e.Cancel = true;
        // Left maps to 1, right to 2 and any other button to 3, the codes Tick turns back into key
        // codes.
        s.BeginDrag(e.MouseButton == MouseButton.Left ? 1 : e.MouseButton == MouseButton.Right ? 2 : 3);
      } catch { }
    }
    /// <summary>
    /// Moves and releases are cancelled too, because the session reads the cursor and button state
    /// itself.
    /// </summary>
    protected override void OnMouseMove(MouseCallbackEventArgs e) { try { if (Mine(e)) e.Cancel = true; } catch { } }
    protected override void OnMouseUp(MouseCallbackEventArgs e) { try { if (Mine(e)) e.Cancel = true; } catch { } }
  }
}
