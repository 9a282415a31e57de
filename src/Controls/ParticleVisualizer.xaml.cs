/*
 * Turns a spectrum array into an animated radial display drawn on three canvases: a pulsing core,
 * spinning rays, spark arcs, orbiting dots and short-lived particles with trails. UpdateLevels is
 * the only entry point. It moves the work onto the UI thread, builds the fixed elements on first
 * use, and derives smoothed bass, mid and high levels. It then redraws the core, rays, sparks and
 * dots, spawns particles and advances them, in that order. The smoothed levels persist between
 * calls, and the bass value kept from the previous call is what lets rising bass trigger bursts.
 * On unload every canvas is emptied and initialization is reset, so the elements are rebuilt
 * later.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using VolumePilot.UI;

namespace VolumePilot.UI.Controls;

public partial class ParticleVisualizer : UserControl, IVisualizerTheme
{
    /// <summary>
    /// RayCount also caps how many spectrum bins the rays and the high band read, so bins at index
    /// 64 and above are ignored.
    /// </summary>
    private const int RayCount = 64;
    private const int SparkCount = 16;
    private const int OrbitDotCount = 12;
    private const int SparkPointCount = 12;
    /// <summary>
    /// When the list reaches this size, SpawnParticle removes the oldest particles (index 0) before
    /// adding a new one.
    /// </summary>
    private const int MaxParticles = 180;

    /// <summary>
    /// Every radius and angle below is measured from this point in canvas coordinates.
    /// </summary>
    private const double CenterX = 400.0;
    private const double CenterY = 400.0;
    private const double RayInnerRadius = 160.0;
    private const double SparkRadius = 315.0;
    private const double OrbitDotRadius = 105.0;

    private readonly Line[] _rayGlow = new Line[RayCount];
    private readonly Line[] _rays = new Line[RayCount];
    /// <summary>
    /// Per-ray smoothed value carried from frame to frame. It is zeroed on unload, so rays regrow
    /// from nothing afterwards.
    /// </summary>
    private readonly double[] _raySmooth = new double[RayCount];
    /// <summary>
    /// The order matters, because PickPalette picks indexes 1, 3 and 6 directly.
    /// </summary>
    private readonly Palette[] _palettes;

    private readonly Polyline[] _sparkGlow = new Polyline[SparkCount];
    private readonly Polyline[] _sparks = new Polyline[SparkCount];
    /// <summary>
    /// A random offset per spark, set once at build time, so the sparks wobble out of step with
    /// each other.
    /// </summary>
    private readonly double[] _sparkPhase = new double[SparkCount];

    private readonly Ellipse[] _orbitDots = new Ellipse[OrbitDotCount];
    private readonly List<Particle> _particles = new();
    private readonly Random _rand = new();
    /// <summary>
    /// Every time-based animation reads seconds from this clock, counted from construction.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    /// <summary>
    /// Zero means no frame has run yet, so the first dt defaults to 1/60. It is not reset on
    /// unload.
    /// </summary>
    private double _lastSeconds;
    private double _bassSmooth;
    private double _midSmooth;
    private double _highSmooth;
    /// <summary>
    /// The smoothed bass as it stood at the end of the previous update. SpawnFromAudio compares
    /// against it to detect a rising edge.
    /// </summary>
    private double _lastBassSmooth;
    /// <summary>
    /// Holds the fractional part of the steady emission rate, so slow rates still spawn a particle
    /// every few frames.
    /// </summary>
    private double _spawnAccumulator;
    /// <summary>
    /// True while a marshalled frame waits on the dispatcher, which keeps at most one frame queued.
    /// </summary>
    private bool _queuedCrossThreadUpdate;
    private bool _isInitialized;

    public ParticleVisualizer()
    {
        InitializeComponent();

        _palettes = new[]
        {
            MakePalette(245, 0, 229, 255),   // cyan
            MakePalette(235, 255, 0, 255),   // magenta
            MakePalette(240, 255, 80, 110),  // red
            MakePalette(235, 255, 220, 70),  // gold
            MakePalette(235, 90, 255, 145),  // green
            MakePalette(235, 105, 150, 255), // blue
            MakePalette(235, 255, 255, 255)  // white
        };

        // Elements are built here, and also by UpdateLevels, so a frame that arrives before Loaded
        // still finds them in place.
        Loaded += (_, _) => InitializeVisualElements();
        Unloaded += (_, _) => ClearDynamicVisuals();
    }

    /// <summary>
    /// May be called from any thread. It needs at least SparkCount bins; shorter or null input is
    /// ignored without drawing.
    /// </summary>
    public void UpdateLevels(double[] spectrum)
    {
        if (spectrum == null || spectrum.Length < SparkCount)
        {
            return;
        }

        if (!Dispatcher.CheckAccess())
        {
            // Do not keep a pile of stale frames if the UI thread is slow.
            // Only one pending frame is needed for a smooth visual update.
            if (_queuedCrossThreadUpdate)
            {
                return;
            }

            _queuedCrossThreadUpdate = true;
            // The copy means the queued frame draws the values as they were at this call, whatever
            // later happens to the caller's array.
            double[] copy = (double[])spectrum.Clone();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The flag is cleared before drawing, so the next background call can queue a new
                // frame while this one renders.
                _queuedCrossThreadUpdate = false;
                UpdateLevels(copy);
            }));
            return;
        }

        InitializeVisualElements();

        double now = _clock.Elapsed.TotalSeconds;
        // dt is limited to the range 1/120 to 1/30 seconds. For example, a 200 ms UI stall yields
        // a dt of 1/30, so particles move one modest step instead of jumping.
        double dt = _lastSeconds <= 0
            ? 1.0 / 60.0
            : Clamp(now - _lastSeconds, 1.0 / 120.0, 1.0 / 30.0);
        _lastSeconds = now;

        // Bass uses bins 0 to 6, mids bins 7 to 33 and highs bins 34 to 63 or the last bin. Each
        // band has its own gain, applied after the square-root curve.
        double bass = BandAverage(spectrum, 0, 7, 2.4);
        double mids = BandAverage(spectrum, 7, 34, 2.0);
        double highs = BandAverage(spectrum, 34, Math.Min(RayCount, spectrum.Length), 2.8);

        // Exponential smoothing: bass moves 30% of the way toward the new value each frame. A jump
        // from 0 to 1 gives 0.30, then 0.51, then 0.66.
        _bassSmooth = Lerp(_bassSmooth, bass, 0.30);
        _midSmooth = Lerp(_midSmooth, mids, 0.22);
        _highSmooth = Lerp(_highSmooth, highs, 0.26);

        // Every update below reads the smoothed levels set just above. SpawnFromAudio must run
        // before _lastBassSmooth is overwritten, or bassDelta would always be zero.
        UpdateCoreVisuals(now);
        UpdateRays(spectrum, now);
        UpdateElectricSparks(spectrum, now);
        UpdateOrbitDots(now);
        SpawnFromAudio(dt);
        UpdateParticles(dt, now);

        _lastBassSmooth = _bassSmooth;
    }

    private void InitializeVisualElements()
    {
        if (_isInitialized)
        {
            return;
        }

        // The flag is set before building, and the Initialize methods add children without
        // clearing, so each canvas gets one set of elements per load.
        _isInitialized = true;
        InitializeRays();
        InitializeElectricSparks();
        InitializeOrbitDots();
    }

    private void InitializeRays()
    {
        for (int i = 0; i < RayCount; i++)
        {
            // The seven palettes cycle around the ring, so ray i and ray i+7 share a colour.
            var palette = _palettes[i % _palettes.Length];

            // A wide, faint glow line paired with a thin core line. The glow is added to the
            // canvas first, so it draws underneath.
            var glow = new Line
            {
                Stroke = palette.Stroke,
                StrokeThickness = 12,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Opacity = 0.18,
                IsHitTestVisible = false
            };

            var line = new Line
            {
                Stroke = palette.Stroke,
                StrokeThickness = 4,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Opacity = 0.75,
                IsHitTestVisible = false
            };

            _rayGlow[i] = glow;
            _rays[i] = line;
            SpectrumCanvas.Children.Add(glow);
            SpectrumCanvas.Children.Add(line);
        }
    }

    private void InitializeElectricSparks()
    {
        for (int i = 0; i < SparkCount; i++)
        {
            // Takes every second palette modulo 7 (0, 2, 4, 6, 1, 3, 5, ...), so neighbouring
            // sparks differ more than neighbouring rays.
            var palette = _palettes[(i * 2) % _palettes.Length];

            _sparkPhase[i] = _rand.NextDouble() * Math.PI * 2.0;

            var glow = new Polyline
            {
                Stroke = palette.Stroke,
                StrokeThickness = 16,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Opacity = 0.18,
                IsHitTestVisible = false
            };

            var line = new Polyline
            {
                Stroke = palette.Stroke,
                StrokeThickness = 5,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Opacity = 0.82,
                IsHitTestVisible = false
            };

            _sparkGlow[i] = glow;
            _sparks[i] = line;
            TrailCanvas.Children.Add(glow);
            TrailCanvas.Children.Add(line);
        }
    }

    private void InitializeOrbitDots()
    {
        for (int i = 0; i < OrbitDotCount; i++)
        {
            // Offset by 3, so the dot colours start at gold instead of matching the ray sequence.
            var palette = _palettes[(i + 3) % _palettes.Length];

            var dot = new Ellipse
            {
                Width = 9,
                Height = 9,
                Fill = palette.Fill,
                Opacity = 0.85,
                IsHitTestVisible = false
            };

            _orbitDots[i] = dot;
            ParticleCanvas.Children.Add(dot);
        }
    }

    /// <summary>
    /// Drives CoreScale, CoreGlow, CoreRing and OuterRing from the smoothed levels. The core value
    /// never drops below 0.08 to 0.12, so the core keeps a slow heartbeat even in silence.
    /// </summary>
    private void UpdateCoreVisuals(double now)
    {
        double heartbeat = 0.5 + 0.5 * Math.Sin(now * 1.8);
        double bass = Clamp(_bassSmooth, 0, 1.4);
        double mid = Clamp(_midSmooth, 0, 1.2);
        double high = Clamp(_highSmooth, 0, 1.2);

        double core = Math.Max(bass, 0.08 + heartbeat * 0.04);
        double outer = Math.Max(mid, 0.06);

        // Example: bass 1.0 and high 0.5 give a core scale of 1 + 0.55 + 0.04 = 1.59.
        CoreScale.ScaleX = 1.0 + core * 0.55 + high * 0.08;
        CoreScale.ScaleY = 1.0 + core * 0.55 + high * 0.08;
        CoreGlow.Opacity = Clamp(0.55 + core * 0.40 + high * 0.10, 0.48, 1.0);

        CoreRingScale.ScaleX = 1.0 + core * 0.32;
        CoreRingScale.ScaleY = 1.0 + core * 0.32;
        CoreRing.StrokeThickness = 7.0 + core * 9.0;
        CoreRing.Opacity = Clamp(0.72 + core * 0.28, 0.65, 1.0);

        OuterRingScale.ScaleX = 1.0 + core * 0.22 + high * 0.08;
        OuterRingScale.ScaleY = 1.0 + core * 0.22 + high * 0.08;
        OuterRing.Opacity = Clamp(0.42 + core * 0.32 + outer * 0.12, 0.35, 0.90);
        OuterRing.StrokeThickness = 3.5 + core * 5.5;
    }

    private void UpdateRays(double[] spectrum, double now)
    {
        // With a spectrum of 16 to 63 bins, count is below RayCount and the rays past the end
        // reuse the last bin.
        int count = Math.Min(RayCount, spectrum.Length);
        double slowSpin = now * 0.22;
        double bassOutward = _bassSmooth * 38.0;
        double midPulse = 0.5 + 0.5 * Math.Sin(now * 2.2);

        for (int i = 0; i < RayCount; i++)
        {
            // Example: with 40 bins, rays 40 to 63 all show bin 39.
            int index = i < count ? i : count - 1;
            double raw = CleanSpectrumValue(spectrum[index]);
            // The square root lifts quiet bins. Raw 0.04 becomes 0.2, times 3.2 gives 0.64.
            double clean = NormalizeForDisplay(raw, gain: 3.2);

            _raySmooth[i] = Lerp(_raySmooth[i], clean, 0.34);
            double value = _raySmooth[i];

            // The rays are evenly spaced and the whole ring rotates at 0.22 radians per second.
            double angle = i / (double)RayCount * Math.PI * 2.0 + slowSpin;

            double startBumpSpeed = 3.2;
            double startBumpPhase = i * 0.38;
            // Each ray's phase is shifted by 0.38 radians, so the start bump travels around the
            // ring as a ripple.
            double startBump = 0.5 + 0.5 * Math.Sin(now * startBumpSpeed + startBumpPhase);

            // Rays never move inward. They only extend outward.
            double rayStartRadius = RayInnerRadius + bassOutward + startBump * 8.0;
            double baseLength = 48 + midPulse * 14.0;
            double spectrumLength = value * 230;

            // Extra reactive pulse relative to the current baseline.
            double reactiveBeat = _bassSmooth * 40.0;

            // Example: value 0.5, midPulse 0.5 and bass 0.5 give 48 + 7 + 115 + 20 = 190 units
            // past the start radius.
            double length = baseLength + spectrumLength + reactiveBeat;

            // Polar to canvas coordinates. Both ends lie on the same angle, so each ray points
            // straight out from the centre.
            double x0 =
                CenterX +
                Math.Cos(angle) * rayStartRadius;

            double y0 =
                CenterY +
                Math.Sin(angle) * rayStartRadius;

            double x1 =
                CenterX +
                Math.Cos(angle) * (rayStartRadius + length);

            double y1 =
                CenterY +
                Math.Sin(angle) * (rayStartRadius + length);

            Line glow = _rayGlow[i];
            glow.X1 = x0; glow.Y1 = y0; glow.X2 = x1; glow.Y2 = y1;
            // The glow and the core line get different clamps, so even silent rays keep a faint,
            // visible minimum.
            glow.Opacity = Clamp(0.12 + value * 0.35 + _bassSmooth * 0.12, 0.10, 0.58);
            glow.StrokeThickness = Clamp(9 + value * 16, 8, 28);

            Line line = _rays[i];
            line.X1 = x0; line.Y1 = y0; line.X2 = x1; line.Y2 = y1;
            line.Opacity = Clamp(0.50 + value * 0.48 + _highSmooth * 0.10, 0.45, 1.0);
            line.StrokeThickness = Clamp(3.0 + value * 7.5 + _bassSmooth * 2.0, 3.0, 12.0);
        }
    }

    private void UpdateElectricSparks(double[] spectrum, double now)
    {
        int count = Math.Min(RayCount, spectrum.Length);
        if (count <= 0)
        {
            return;
        }

        // The base spin is 0.45 radians per second. Bass adds an offset of up to 0.4 radians that
        // peaks at a smoothed bass of 0.5.
        double sparkSpin = now * 0.45 + Math.Sin(_bassSmooth * Math.PI) * 0.4;

        for (int i = 0; i < SparkCount; i++)
        {
            // Samples every fourth bin: sparks 0 to 15 read bins 0, 4, ..., 60. Index i*4 is never
            // negative, so only the upper end needs clamping.
            int index = Math.Min(count - 1, i * 4);
            double value = NormalizeForDisplay(CleanSpectrumValue(spectrum[index]), gain: 3.6);

            double angle =
                i / (double)SparkCount * Math.PI * 2.0 +
                sparkSpin +
                Math.Sin(now * 0.3 + _sparkPhase[i]) * 0.15;

            double spinRadius = SparkRadius + _bassSmooth * 35.0;
            // Spread is the arc length in radians. Value 0.5 with mids at 0.5 gives 0.15 + 0.25 +
            // 0.10 = 0.5 rad, about 29 degrees.
            double spread = 0.15 + value * 0.5 + _midSmooth * 0.2;

            // New collections are assigned every frame and replace the previous points rather than
            // editing them.
            var glowPoints = new PointCollection();
            var linePoints = new PointCollection();

            // Each spark arc has 12 points, at t = 0, 1/11, ..., 1.
            for (int j = 0; j < SparkPointCount; j++)
            {
                double t = j / (SparkPointCount - 1.0);
                // The arc runs backwards from its leading angle, so it trails behind the direction
                // of spin.
                double segmentAngle = angle - t * spread;
                double x = CenterX + Math.Cos(segmentAngle) * spinRadius;
                double y = CenterY + Math.Sin(segmentAngle) * spinRadius;

                Point p = new(x, y);
                glowPoints.Add(p);
                linePoints.Add(p);
            }

            Polyline glow = _sparkGlow[i];
            Polyline line = _sparks[i];
            glow.Points = glowPoints;
            line.Points = linePoints;

            // A floor of 0.20 plus up to 0.30 from highs keeps every spark visible, even on an
            // empty bin.
            double visibility = Math.Max(value, 0.20 + _highSmooth * 0.30);
            glow.Opacity = Clamp(0.10 + visibility * 0.40, 0.10, 0.60);
            glow.StrokeThickness = Clamp(12 + visibility * 16, 12, 28);
            line.Opacity = Clamp(0.40 + visibility * 0.60, 0.40, 1.0);
            line.StrokeThickness = Clamp(4 + visibility * 4, 4, 8);
        }
    }

    private void UpdateOrbitDots(double now)
    {
        // The minus sign makes the dots orbit in the opposite direction to the rays and sparks,
        // and faster.
        double orbitSpin = -now * 1.15;
        double scale = Math.Max(_highSmooth, 0.1);

        for (int i = 0; i < OrbitDotCount; i++)
        {
            Ellipse dot = _orbitDots[i];
            double angle = i / (double)OrbitDotCount * Math.PI * 2.0 + orbitSpin;
            double phase = 0.5 + 0.5 * Math.Sin(now * 5.0 + i * 1.4);

            double radius = OrbitDotRadius + _bassSmooth * 24.0 + phase * 8.0;
            double size = 7 + phase * 5 + scale * 7;

            double x = CenterX + Math.Cos(angle) * radius;
            double y = CenterY + Math.Sin(angle) * radius;

            dot.Width = size;
            dot.Height = size;
            dot.Opacity = Clamp(0.42 + scale * 0.48 + phase * 0.18, 0.35, 1.0);

            // Canvas positions set the top-left corner, so the dot is offset by half its size to
            // centre it on its point.
            Canvas.SetLeft(dot, x - size * 0.5);
            Canvas.SetTop(dot, y - size * 0.5);
        }
    }

    private void SpawnFromAudio(double dt)
    {
        double bassDelta = _bassSmooth - _lastBassSmooth;

        // Base emission rate, including mids/highs as sparkle.
        _spawnAccumulator += (2.0 + _midSmooth * 15.0 + _highSmooth * 28.0) * dt;

        // Spawns the whole-number part and keeps the rest. Example: mids 0.4, highs 0.2 and dt
        // 1/60 add (2 + 6 + 5.6)/60 ≈ 0.23 per frame, about one particle every four or five
        // frames.
        int spawnCount = (int)_spawnAccumulator;
        _spawnAccumulator -= spawnCount;

        // Extra bass-transient burst.
        if (bassDelta > 0.035)
        {
            // Example: a bass rise of 0.1 adds 15 particles, with a floor of 4 and a cap of 22.
            spawnCount += (int)Clamp(bassDelta * 150.0, 4, 22);
        }

        // Moderate continuous bass contribution.
        if (_bassSmooth > 0.20)
        {
            spawnCount += (int)Clamp(_bassSmooth * 8.0, 1, 10);
        }

        // However the three sources add up, no more than 26 particles spawn in one frame.
        spawnCount = (int)Clamp(spawnCount, 0, 26);

        for (int i = 0; i < spawnCount; i++)
        {
            // When bass is rising, every particle in this frame is a burst. Otherwise each one is
            // a burst with probability 0.9 times the smoothed bass.
            bool bassBurst = bassDelta > 0.035 || _rand.NextDouble() < _bassSmooth * 0.9;
            SpawnParticle(bassBurst);
        }
    }

    private void SpawnParticle(bool bassBurst)
    {
        // Evicts the oldest particles, together with their canvas elements, until there is room
        // for one more.
        while (_particles.Count >= MaxParticles)
        {
            RemoveParticleAt(0);
        }

        Palette palette = PickPalette(bassBurst);
        double angle = _rand.NextDouble() * Math.PI * 2.0;

        // Bass controls launch strength; mids and highs add to it.
        double bassPower = Clamp(_bassSmooth * 0.9 + _midSmooth * 0.45 + _highSmooth * 0.55, 0.18, 1.65);

        // Speeds are in canvas units per second, because UpdateParticles multiplies them by dt in
        // seconds.
        double launchSpeed = bassBurst
            ? 360 + bassPower * 430 + _rand.NextDouble() * 220
            : 180 + bassPower * 300 + _rand.NextDouble() * 170;

        // Particles start just outside the ray start radius of 160, pushed further out by bass.
        double startOut = 155 + _bassSmooth * 55 + _rand.NextDouble() * 38;
        double size = bassBurst
            ? 5.0 + _rand.NextDouble() * 11.0 + _bassSmooth * 8.0
            : 3.0 + _rand.NextDouble() * 7.0 + _highSmooth * 5.0;

        double x = CenterX + Math.Cos(angle) * startOut;
        double y = CenterY + Math.Sin(angle) * startOut;

        var dot = new Ellipse
        {
            Width = size,
            Height = size,
            Fill = palette.Fill,
            Opacity = 0.95,
            IsHitTestVisible = false
        };

        // The trail starts with zero length and stretches once UpdateParticles moves the particle.
        var trail = new Line
        {
            X1 = x,
            Y1 = y,
            X2 = x,
            Y2 = y,
            Stroke = palette.Stroke,
            StrokeThickness = Math.Max(1.2, size * 0.5),
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Opacity = 0.78,
            IsHitTestVisible = false
        };

        // Velocity points along the launch angle, so each particle flies straight out from the
        // centre until swirl bends it.
        var particle = new Particle
        {
            Dot = dot,
            Trail = trail,
            X = x,
            Y = y,
            PrevX = x,
            PrevY = y,
            VelX = Math.Cos(angle) * launchSpeed,
            VelY = Math.Sin(angle) * launchSpeed,
            Life = 1.0,

            // Bass bursts live longer.
            MaxLife = bassBurst ? 0.75 + _rand.NextDouble() * 0.55 : 0.50 + _rand.NextDouble() * 0.40,

            Size = size,

            // Bass bursts retain more speed.
            Drag = bassBurst ? 0.955 : 0.935
        };

        TrailCanvas.Children.Add(trail);
        ParticleCanvas.Children.Add(dot);

        Canvas.SetLeft(dot, particle.X - particle.Size * 0.5);
        Canvas.SetTop(dot, particle.Y - particle.Size * 0.5);

        _particles.Add(particle);
    }

    private void UpdateParticles(double dt, double now)
    {
        // Step counts 60 Hz frames, so Drag is a per-frame factor at 60 fps. At dt 1/30, Drag
        // 0.935 becomes 0.935² ≈ 0.874.
        double step = dt * 60.0;

        // Iterates backwards so that RemoveParticleAt does not shift entries that have not been
        // visited yet.
        for (int i = _particles.Count - 1; i >= 0; i--)
        {
            Particle p = _particles[i];
            p.PrevX = p.X;
            p.PrevY = p.Y;

            // Frame-rate-independent drag. Bass particles retain speed much longer.
            double drag = Math.Pow(p.Drag, step);
            p.VelX *= drag;
            p.VelY *= drag;

            // The swirl force scales with mids minus highs, so it reverses direction when highs
            // dominate and vanishes when the two are equal.
            double swirl = (_midSmooth - _highSmooth) * 80.0 * dt;
            p.VelX += -Math.Sin(p.Y * 0.012 + now) * swirl;
            p.VelY += Math.Cos(p.X * 0.012 + now) * swirl;

            p.X += p.VelX * dt;
            p.Y += p.VelY * dt;
            // Life starts at 1 and falls by dt/MaxLife per frame, so a particle lasts about
            // MaxLife seconds.
            p.Life -= dt / p.MaxLife;

            // Particles are culled once they pass 120 units beyond the range 0 to 800 on either
            // axis.
            bool offscreen =
                p.X < -120 || p.X > 920 ||
                p.Y < -120 || p.Y > 920;

            if (p.Life <= 0 || offscreen)
            {
                RemoveParticleAt(i);
                continue;
            }

            // SmoothFade eases the fade. Life 0.25 gives about 0.16, and life 0.5 gives 0.5.
            double fade = SmoothFade(Clamp(p.Life, 0, 1));
            double trailMul = 1.2 + _bassSmooth * 1.4;

            // The tail sits behind the previous position, one step's motion times trailMul, so
            // faster particles and stronger bass draw longer streaks.
            p.Trail.X1 = p.PrevX - p.VelX * dt * trailMul;
            p.Trail.Y1 = p.PrevY - p.VelY * dt * trailMul;
            p.Trail.X2 = p.X;
            p.Trail.Y2 = p.Y;
            p.Trail.Opacity = fade * 0.72;
            p.Trail.StrokeThickness = Math.Max(0.9, p.Size * 0.48 * fade);

            Canvas.SetLeft(p.Dot, p.X - p.Size * 0.5);
            Canvas.SetTop(p.Dot, p.Y - p.Size * 0.5);
            p.Dot.Opacity = fade;
        }
    }

    /// <summary>
    /// Removes both canvas elements and the list entry together, so the canvases never hold
    /// elements of a particle that is gone.
    /// </summary>
    private void RemoveParticleAt(int index)
    {
        Particle p = _particles[index];
        TrailCanvas.Children.Remove(p.Trail);
        ParticleCanvas.Children.Remove(p.Dot);
        _particles.RemoveAt(index);
    }

    /// <summary>
    /// Empties all three canvases and drops the element references. The smoothed band levels, spawn
    /// accumulator and clock time are kept, so the first frame after a reload gets a dt clamped to
    /// 1/30.
    /// </summary>
    private void ClearDynamicVisuals()
    {
        SpectrumCanvas.Children.Clear();
        TrailCanvas.Children.Clear();
        ParticleCanvas.Children.Clear();
        _particles.Clear();
        _isInitialized = false;
        Array.Clear(_rayGlow);
        Array.Clear(_rays);
        Array.Clear(_sparkGlow);
        Array.Clear(_sparks);
        Array.Clear(_orbitDots);
        Array.Clear(_raySmooth);
    }

    /// <summary>
    /// Burst particles are magenta or gold with equal odds. When highs exceed mids, other particles
    /// are white with probability 0.45 + 0.55/7 ≈ 0.53. Otherwise the colour is uniform over all
    /// seven palettes.
    /// </summary>
    private Palette PickPalette(bool bassBurst)
    {
        if (bassBurst)
        {
            // Bass bursts feel more energetic with magenta / gold weighting.
            return _rand.NextDouble() < 0.50
                ? _palettes[1] // magenta
                : _palettes[3]; // gold
        }

        if (_highSmooth > _midSmooth && _rand.NextDouble() < 0.45)
        {
            return _palettes[6]; // white
        }

        return _palettes[_rand.Next(_palettes.Length)];
    }

    /// <summary>
    /// The fill fades from a white hot spot to the palette colour at 0.28 and to transparent at the
    /// rim. Both brushes are frozen, which makes them read-only and shareable across the many
    /// shapes that use them.
    /// </summary>
    private static Palette MakePalette(byte alpha, byte r, byte g, byte b)
    {
        var center = Color.FromArgb(alpha, r, g, b);

        var fill = new RadialGradientBrush
        {
            Center = new Point(0.5, 0.5),
            GradientOrigin = new Point(0.35, 0.35),
            RadiusX = 0.68,
            RadiusY = 0.68
        };

        fill.GradientStops.Add(new GradientStop(Color.FromArgb(255, 255, 255, 255), 0.0));
        fill.GradientStops.Add(new GradientStop(center, 0.28));
        fill.GradientStops.Add(new GradientStop(Color.FromArgb(0, r, g, b), 1.0));
        fill.Freeze();

        var stroke = new SolidColorBrush(center);
        stroke.Freeze();

        return new Palette(fill, stroke);
    }

    /// <summary>
    /// The end is clamped to the spectrum length, and an empty range returns 0. The mean of the
    /// curved bin values is capped at 1.5.
    /// </summary>
    private static double BandAverage(double[] spectrum, int start, int end, double gain)
    {
        int safeEnd = Math.Min(end, spectrum.Length);
        if (start >= safeEnd)
        {
            return 0;
        }

        double sum = 0;
        int count = 0;

        // Clean first, then apply the display curve.
        for (int i = start; i < safeEnd; i++)
        {
            double v = CleanSpectrumValue(spectrum[i]);
            v = NormalizeForDisplay(v, gain);
            sum += v;
            count++;
        }

        return count == 0 ? 0 : Clamp(sum / count, 0, 1.5);
    }

    /// <summary>
    /// NaN, infinities and negative values all map to a non-negative finite number, so Math.Sqrt
    /// and the averages below never see them.
    /// </summary>
    private static double CleanSpectrumValue(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return 0.0;
        }

        return Math.Max(0.0, value);
    }

    /// <summary>
    /// The result is capped at 1.55, so one loud bin cannot stretch a ray or spark without limit.
    /// </summary>
    private static double NormalizeForDisplay(double value, double gain)
    {
        value = CleanSpectrumValue(value);

        // Audio spectrum is often small; sqrt gives low-volume music more visual presence.
        return Clamp(Math.Sqrt(value) * gain, 0.0, 1.55);
    }

    /// <summary>
    /// The amount is clamped to the range 0 to 1, so the result always lies between from and to.
    /// </summary>
    private static double Lerp(double from, double to, double amount)
    {
        return from + (to - from) * Clamp(amount, 0, 1);
    }

    /// <summary>
    /// The smoothstep curve 3v² − 2v³ has zero slope at both ends, so fades start and finish
    /// softly.
    /// </summary>
    private static double SmoothFade(double value)
    {
        value = Clamp(value, 0, 1);
        return value * value * (3.0 - 2.0 * value);
    }

    private static double Clamp(double value, double min, double max)
    {
        if (value < min)
        {
            return min;
        }

        if (value > max)
        {
            return max;
        }

        return value;
    }

    /// <summary>
    /// A matched pair of brushes: a gradient fill for dots and a solid stroke for lines and trails.
    /// </summary>
    private sealed class Palette
    {
        public Brush Fill { get; }
        public Brush Stroke { get; }

        public Palette(Brush fill, Brush stroke)
        {
            Fill = fill;
            Stroke = stroke;
        }
    }

    /// <summary>
    /// A mutable reference type, so UpdateParticles changes position, velocity and life in place
    /// without writing back to the list.
    /// </summary>
    private sealed class Particle
    {
        public Ellipse Dot = null!;
        public Line Trail = null!;
        public double X;
        public double Y;
        public double PrevX;
        public double PrevY;
        public double VelX;
        public double VelY;
        public double Life;
        public double MaxLife;
        public double Size;
        public double Drag;
    }
}
