/*
 * Keeps a hook installed by calling the supplied install and remove delegates and re-installing it
 * on a fixed interval. Install records the handle and the time. Tick, called from the caller's
 * loop, re-installs once the interval has passed since the last install, removing the old handle
 * first. MillisecondsUntilDue tells that loop how long it may wait, and Uninstall removes the
 * handle and stops Tick and Reinstall from acting until Install runs again.
 */
namespace BelreLio.Kit.Core;

using System;

/// <summary>
/// Windows removes a low-level keyboard hook from its own chain when the hooking thread takes too
/// long to answer (LowLevelHooksTimeout), and says so nowhere: the hotkey simply stops working.
///
/// This object owns the call to the OS and nothing else, so the decision — when to re-install —
/// is the testable part. The caller passes the hook and unhook calls in as delegates; on
/// re-install the handle replaces the old one rather than adding a second hook, which would fire twice.
/// </summary>
public sealed class HookKeeper
{
    /// <summary>The OS drops a hook whose procedure takes longer than LowLevelHooksTimeout, so a
    /// pump busy redrawing could lose the hook; re-installing every 30 s bounds how long it stays lost.</summary>
    public const double DefaultEverySeconds = 30;

    readonly Func<nint> _hook;
    readonly Func<nint, bool> _unhook;
    readonly Func<double> _now;
    readonly double _every;
    double _last;
    bool _installed;

    public HookKeeper(Func<nint> hook, Func<nint, bool> unhook, Func<double> nowSeconds, double everySeconds = DefaultEverySeconds)
    {
        _hook = hook ?? throw new ArgumentNullException(nameof(hook));
        _unhook = unhook ?? throw new ArgumentNullException(nameof(unhook));
        _now = nowSeconds ?? throw new ArgumentNullException(nameof(nowSeconds));
        // A zero or negative interval falls back to 30 s.
        _every = everySeconds > 0 ? everySeconds : DefaultEverySeconds;
    }

    public nint Handle { get; private set; }

    /// <summary>Times the hook has been re-installed — a counter, not a diagnosis.</summary>
    public int Reinstalls { get; private set; }

    public bool Install()
    {
        _installed = true;
        Handle = _hook();
        _last = _now();
        // A zero handle reports failure, but _installed stays true, so Tick still re-installs on
        // schedule.
        return Handle != nint.Zero;
    }

    /// <summary>Remove and re-apply. Unhook first: SetWindowsHookEx never checks for an existing
    /// hook, so skipping this would make the hook fire twice.</summary>
    public void Reinstall()
    {
        if (!_installed)
        {
            return;
        }

        var old = Handle;
        // Handle is cleared before the remove call, so it no longer holds the old handle even if
        // that delegate throws.
        Handle = nint.Zero;
        if (old != nint.Zero)
        {
            _unhook(old);
        }

        Handle = _hook();
        _last = _now();
        Reinstalls++;
    }

    /// <summary>Milliseconds until the next re-install is due — so a message pump can block in
    /// <c>GetMessage</c> on its own thread instead of a poller thread competing for the CPU.</summary>
    public int MillisecondsUntilDue()
    {
        var left = _every - (_now() - _last);
        // The wait is rounded up so it never ends early: 0.0004 s left gives 1 ms, and an overdue
        // re-install gives 0.
        return left <= 0 ? 0 : (int)Math.Ceiling(left * 1000);
    }

    /// <summary>Call from the same loop that pumps the hook's messages (a WndProc timer).</summary>
    public void Tick()
    {
        // The comparison uses >=, so a re-install falls due exactly when the interval has elapsed.
        if (_installed && _now() - _last >= _every)
        {
            Reinstall();
        }
    }

    public void Uninstall()
    {
        _installed = false;
        var old = Handle;
        Handle = nint.Zero;
        if (old != nint.Zero)
        {
            _unhook(old);
        }
    }
}
