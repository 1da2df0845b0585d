/*
 * Animates a voyage scene from connection state using four critically damped springs whose targets
 * feed each other. SetState records whether travel is requested and whether the connection is up.
 * Advance integrates the springs in small steps: the sail unfurls first, travel waits for both the
 * sail and a departure timer, and the destination follows travel. Phase is recomputed after every
 * call, and Snap jumps all springs to their targets, as Advance does when ReducedMotion is set.
 */
using System;
using TellaDex.Contracts;

namespace TellaDex.Desktop;

internal sealed class VoyageMotion
{
    private readonly Spring _travel = new(0), _sail = new(0), _destination = new(0), _speed = new(0);
    private bool _requested;
    private bool _connected;
    private bool _returning;
    private double _departureTime;

    public VoyagePhase Phase { get; private set; }
    public double Travel => Math.Clamp(_travel.Value, 0, 1);
    public double Sail => Math.Clamp(_sail.Value, 0, 1);
    public double Destination => Math.Clamp(_destination.Value, 0, 1);
    public double Speed => _speed.Value;
    public double Clock { get; private set; }
    public double SeaPhase { get; private set; }
    public double Loop => Clock * Math.PI / 6;
    public bool ReducedMotion { get; set; }

    public void SetState(ConnectionState state, bool request)
    {
        var connected = state == ConnectionState.Connected;
        var underway = connected || state is ConnectionState.Connecting or ConnectionState.Starting or ConnectionState.Validating or ConnectionState.Reconnecting ||
                   request && state is not (ConnectionState.Disconnecting or ConnectionState.Failed or ConnectionState.Blocked);
        // A fresh request restarts the timer at 0, giving a 2.4 s winching delay, unless the
        // voyage is still more than 4% out, in which case it starts at 2.4 and skips the delay.
        if (underway && !_requested) _departureTime = Travel > 0.04 ? 2.4 : 0;
        // Returning is set only on a transition out of underway, or while some travel remains.
        _returning = !underway && (_requested || Travel > 0.005);
        _requested = underway;
        _connected = connected;
        UpdatePhase();
    }

    public void Advance(double dt)
    {
        if (!double.IsFinite(dt) || dt < 0) throw new ArgumentOutOfRangeException(nameof(dt));
        if (ReducedMotion) { Snap(); return; }

        while (dt > 0)
        {
            // Each spring's target depends on the others' current values, so long frames are split
            // into steps of at most 1/60 s. For example, dt = 0.04 runs steps of 1/60, 1/60 and
            // about 0.0067.
            var step = Math.Min(dt, 1 / 60.0);
            Clock += step;
            if (_requested) _departureTime += step;
            // Departure ramps from 0 at 0.35 s to 1 at 1.6 s and is then eased with a smoothstep.
            var departure = Math.Clamp((_departureTime - 0.35) / 1.25, 0, 1);
            departure = departure * departure * (3 - 2 * departure);
            // When not requested, the sail stays up until travel falls below 0.65 and is fully
            // furled below 0.08.
            _sail.Step(_requested ? 1 : SmoothStep(0.08, 0.65, Travel), step);
            var unfurled = SmoothStep(0.22, 0.82, Sail);
            _travel.Step(_requested ? departure * unfurled : 0, step);
            _destination.Step(_connected ? SmoothStep(0.45, 0.95, Travel) : 0, step);
            _speed.Step((_connected ? 0.5 : _requested ? 1.5 : 0.35 * Travel) * unfurled, step);
            SeaPhase += (0.75 + Speed * 0.5) * step * Math.PI / 3;
            dt -= step;
        }
        UpdatePhase();
    }

    public void Snap()
    {
        // Any value of at least 2.4 moves a requested voyage straight to Departing.
        _departureTime = 10;
        _travel.Set(_requested ? 1 : 0);
        _sail.Set(_requested ? 1 : 0);
        _destination.Set(_connected ? 1 : 0);
        _speed.Set(_connected ? 0.5 : _requested ? 1.5 : 0);
        _returning = false;
        UpdatePhase();
    }

    private void UpdatePhase() => Phase = _connected ? VoyagePhase.ArrivedHome :
        _requested ? _departureTime < 2.4 ?
        VoyagePhase.WinchingDelay : VoyagePhase.Departing :
        _returning && Travel > 0.005 ? VoyagePhase.Returning : VoyagePhase.MooredIdle;

    /// <summary>
    /// Cubic Hermite easing. For example, SmoothStep(0, 1, 0.5) gives 0.5, and inputs outside the
    /// range clamp to 0 or 1.
    /// </summary>
    internal static double SmoothStep(double start, double end, double value)
    {
        var step = Math.Clamp((value - start) / (end - start), 0, 1);
        return step * step * (3 - 2 * step);
    }

    /// <summary>
    /// Uses the exact closed-form update for a critically damped spring with rate 4.2, so each Step
    /// is stable for any dt.
    /// </summary>
    private sealed class Spring(double value)
    {
        public double Value = value;
        private double _velocity;

        public void Step(double target, double dt)
        {
            var error = Value - target;
            var derivative = _velocity + 4.2 * error;
            var decay = Math.Exp(-4.2 * dt);
            Value = target + (error + derivative * dt) * decay;
            _velocity = (_velocity - 4.2 * derivative * dt) * decay;
        }

        public void Set(double value) { Value = value; _velocity = 0; }
    }
}
