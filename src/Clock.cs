using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppInterop.Runtime.Injection;

namespace MelsaNex.Revive;

/// <summary>Real-time work.  The host needs ticks that are not moves:
/// an eight-second spin, the countdown into a vote, a chore that can
/// outlive the player who asked for it.  They are kept together, on a
/// waiting object of their own.</summary>
internal static class Clock
{
    /// <summary>
    /// Kept unordered; _nextDue caches the earliest due time, so Update skips the walk until then.
    /// </summary>
    private static readonly List<(float due, Action what)> Jobs = new();

    private static Action? _tick;
    private static float _nextTick;
    private static float _nextDue = float.MaxValue;
    private static GameObject? _go;

    internal static void At(float seconds, Action work)
    {
        // Unscaled time, so a paused or slowed game does not stretch the spin or the vote
        // countdown.
        float due = Time.unscaledTime + seconds;
        Jobs.Add((due, work));
        if (due < _nextDue)
            _nextDue = due;
        Wake();
    }

    internal static void EverySecond(Action tick)
    {
        _tick = tick;
        // Zero makes the first tick fire on the very next Update, not one second later.
        _nextTick = 0;
        if (tick != null)
            Wake();
    }

    internal static void Clear()
    {
        Jobs.Clear();
        _nextDue = float.MaxValue;
        _tick = null;
        // Sleep rather than forget.
        if (_go != null)
            _go.SetActive(false);
    }

    /// <summary>Start the waiting object if there is work for it.</summary>
    private static void Wake()
    {
        if (_go == null)
        {
            // An injected type must be registered before AddComponent can use it; the check keeps
            // it to one registration.
            if (!ClassInjector.IsTypeRegisteredInIl2Cpp<ReviveClock>())
                ClassInjector.RegisterTypeInIl2Cpp<ReviveClock>();
            _go = new GameObject("MelsaNex Revive Clock");
            _go.hideFlags = HideFlags.HideAndDontSave;
            // Survives scene loads, so scheduled jobs and the countdown are not lost with a scene.
            UnityEngine.Object.DontDestroyOnLoad(_go);
            _go.AddComponent<ReviveClock>();
        }
        _go.SetActive(true);
    }

    internal static void Update()
    {
        float now = Time.unscaledTime;
        if (Jobs.Count > 0 && now >= _nextDue)
        {
            // Due jobs are run after, not inside, the walk: one scheduled
            // by a job waits for its own time.
            var due = new List<Action>();
            _nextDue = float.MaxValue;
            // Walking backwards lets RemoveAt leave the unvisited entries in place; Insert(0)
            // keeps due jobs in the order they were added.
            for (int i = Jobs.Count - 1; i >= 0; i--)
                if (Jobs[i].due <= now)
                {
                    due.Insert(0, Jobs[i].what);
                    Jobs.RemoveAt(i);
                }
                else if (Jobs[i].due < _nextDue)
                    _nextDue = Jobs[i].due;
            foreach (var w in due)
                try { w(); }
                catch (Exception x) { Plugin.Once("clock", "revive (later): " + x); }
        }
        if (_tick != null && now >= _nextTick)
        {
            // Set from now, not from the last due time: after a slow frame the next tick waits a
            // full second rather than firing twice in a row.
            _nextTick = now + 1;
            try { _tick(); }
            catch (Exception x) { Plugin.Once("tick", "revive (countdown): " + x); }
        }
        // Nothing left to run, so the object sleeps until the next At or EverySecond.
        if (Jobs.Count == 0 && _tick == null && _go != null)
            _go.SetActive(false);
    }
}

/// <summary>The object the clock ticks on: its typed Update drives
/// the clock.</summary>
internal sealed class ReviveClock : MonoBehaviour
{
    public ReviveClock(IntPtr ptr) : base(ptr) { }

    private void Update() => Clock.Update();
}
