/*
 * Shows a splash screen with an animated ring while two startup jobs run, then hands over to
 * MainWindow. Once the content has rendered, it probes every serial port on its own background
 * thread for a PRITEZO device and starts the update check, and each job sets its own done flag. A
 * 16 ms timer grows the progress arc by a fixed step and moves a wave of glowing dots around the
 * same ring. On each tick it checks whether the arc is full and both flags are set. The first tick
 * that finds all three true stops the timer and opens the main window 300 ms later.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using QuavaRix.Services;

namespace QuavaRix
{
    public partial class SplashWindow : Window
    {
        /// <summary>
        /// Serial speed and Modbus slave address passed to ModbusService.ProbePort for every port.
        /// </summary>
        private const int PritezoBaud = 19200;
        private const int PritezoSlave = 127;

        // Circle geometry
        private const double Cx = 90, Cy = 90, R = 80;
        /// <summary>
        /// StepPerFrame = 16 / 2300 ≈ 0.00696, so the arc needs about 144 ticks to fill, roughly
        /// 2.3 s if ticks arrive on time; slower ticks only make it take longer.
        /// </summary>
        private const double AnimMs = 2300;
        private const double StepPerFrame = 16.0 / AnimMs;   // фиксированный шаг → мерцание без пауз
        private const int ParticleCount = 60;
        private const double ParticleSize = 4.5;
        /// <summary>
        /// One crest of the dot wave takes 2.8 s to travel a full circle.
        /// </summary>
        private const double LapDuration = 2.8;          // seconds per full orbit

        private Ellipse[] _particles;
        private DateTime _startTime;
        private double _fraction;
        /// <summary>
        /// Both flags are written only on the UI thread, by Dispatcher.Invoke for the scan and by
        /// the awaited update check, and _OnTick reads them there.
        /// </summary>
        private bool _scanDone, _updateDone;
        /// <summary>
        /// Guards the handover so that the delayed open is scheduled only once, even if another
        /// tick has already been queued.
        /// </summary>
        private bool _openCalled;
        private DispatcherTimer _animTimer;

        public SplashWindow()
        {
            InitializeComponent();
            _ApplyTheme();
            _CreateParticles();
            _startTime = DateTime.Now;
            _StartAnimTimer();
            // The scan and update check start after the first render, so the window is visible
            // before any port is probed.
            ContentRendered += (s, e) =>
            {
                _StartScan();
                _StartUpdateCheck();
            };
        }

        // ═══════════════════════════════════════════════════════════════════
        //  Тема
        // ═══════════════════════════════════════════════════════════════════
        private void _ApplyTheme()
        {
            bool dark = true;
            // A missing or unreadable settings file keeps the dark theme; only the exact value
            // "light" selects the light colours.
            try { dark = IniFile.Get(IniFile.Read(App.SettingsFilePath), "General", "Theme", "dark") != "light"; } catch { }

            var bg = dark
                ? Color.FromRgb(11, 14, 20)
                : Color.FromRgb(238, 242, 247);
            var border = dark
                ? Color.FromRgb(42, 58, 80)
                : Color.FromRgb(138, 170, 200);
            var track = dark
                ? Color.FromRgb(31, 45, 61)
                : Color.FromRgb(196, 212, 230);
            var accent = dark
                ? Color.FromRgb(79, 163, 232)
                : Color.FromRgb(26, 106, 191);
            var sub = dark
                ? Color.FromRgb(58, 80, 104)
                : Color.FromRgb(90, 122, 154);

            RootBorder.Background = new SolidColorBrush(bg);
            RootBorder.BorderBrush = new SolidColorBrush(border);
            TrackPath.Stroke = new SolidColorBrush(track);
            ProgressArc.Stroke = new SolidColorBrush(accent);
            TbTitle.Foreground = new SolidColorBrush(accent);
            TbSub.Foreground = new SolidColorBrush(sub);
        }

        // ═══════════════════════════════════════════════════════════════════
        //  Particles
        //  Bolt-style: uniform gap, bright leader + tapered fading tail
        // ═══════════════════════════════════════════════════════════════════
        private void _CreateParticles()
        {
            _particles = new Ellipse[ParticleCount];
            double half = ParticleSize / 2.0;

            for (int i = 0; i < ParticleCount; i++)
            {
                // Dots are spaced 6° apart, clockwise from the top: sine gives x and minus cosine
                // gives y, so i = 15 sits at (170, 90) before the half-size offset is subtracted.
                double angle = (double)i / ParticleCount * 2 * Math.PI;
                double px = Cx + R * Math.Sin(angle) - half;
                double py = Cy - R * Math.Cos(angle) - half;

                var dot = new Ellipse
                {
                    Width = ParticleSize,
                    Height = ParticleSize,
                    Fill = Brushes.White,
                    Opacity = 0.35,          // чуть ярче — мягче переход
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = new ScaleTransform(1, 1),
                    Effect = new DropShadowEffect
                    {
                        Color = Colors.White,
                        BlurRadius = 8,
                        ShadowDepth = 0,
                        Opacity = 0.9
                    }
                };

                // The insert below needs the canvas to already hold at least one child; with none,
                // Count - 1 would be -1 and the insert would throw.
                Canvas.SetLeft(dot, px);
                Canvas.SetTop(dot, py);
                // Insert before the last child so all dots render below text
                SplashCanvas.Children.Insert(SplashCanvas.Children.Count - 1, dot);
                _particles[i] = dot;
            }
        }

        // ═══════════════════════════════════════════════════════════════════
        //  Speed wave — permanent orbit + linear fill arc
        // ═══════════════════════════════════════════════════════════════════
        private void _StartAnimTimer()
        {
            _animTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            _animTimer.Tick += _OnTick;
            _animTimer.Start();
        }

        private void _OnTick(object sender, EventArgs e)
        {
            // Wave time comes from the wall clock, so the dot speed does not depend on how
            // regularly ticks arrive, unlike the arc fill.
            double t = (DateTime.Now - _startTime).TotalSeconds;

            // ── Дуга заполняется линейно; точки — волна по фиксированной дуге 0→1 ──
            // Фиксированный угловой шаг: дуга доходит до уровня ровно одной точкой.
            if (_fraction < 1.0)
            {
                // Math.Min clamps the last step so _fraction ends at exactly 1.0, which both stops
                // further arc redraws and satisfies the handover test below.
                _fraction = Math.Min(1.0, _fraction + StepPerFrame);
                _DrawArc(_fraction);
            }

            // ── Dot wave — bolt-style traveling comet ──
            // ВАЖНО: пакет смотрит на ФИКСИРОВАННУЮ дугу 0..1, а НЕ на рдущую
            // точку заполнения _fraction. Иначе при остановке заполнения пакет
            // продолжал обгонять растущую дугу и влетал в незаполненный хвост —
            // «мигающие точки за пределами дуги».
            double waveSpeed = 2 * Math.PI / LapDuration;
            // With waveSpeed = 2π / 2.8 s, dot i = 15 (angle π/2) at t = 1.4 s gives s = sin(π -
            // π/2) = 1, its brightest point.
            for (int i = 0; i < ParticleCount; i++)
            {
                double angle = (double)i / ParticleCount * 2 * Math.PI;
                // s is positive for half the ring at any moment, so about 30 dots are lit while
                // the rest rest at base size.
                double s = Math.Sin(t * waveSpeed - angle);

                if (s > 0)
                {
                    // s from 0 to 1 scales a dot from 1× to 3.5× and its opacity from 0.35 to 1.0.
                    double sc = 1.0 + s * 2.5;
                    var st = (ScaleTransform)_particles[i].RenderTransform;
                    st.ScaleX = sc; st.ScaleY = sc;
                    _particles[i].Opacity = 0.35 + s * 0.65;
                }
                else
                {
                    // Dots outside the crest are reset every tick, so no dot keeps a size from an
                    // earlier frame.
                    var st = (ScaleTransform)_particles[i].RenderTransform;
                    st.ScaleX = 1.0; st.ScaleY = 1.0;
                    _particles[i].Opacity = 0.35;
                }
            }

            // ── Switch when animation done AND both tasks done ──
            if (_fraction >= 1.0 && _scanDone && _updateDone && !_openCalled)
            {
                _openCalled = true;
                _animTimer.Stop();
                // The short delay lets the full ring stay on screen briefly before the splash
                // closes.
                var openDelay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
                openDelay.Tick += (s, ev) => { openDelay.Stop(); _OpenMain(); };
                openDelay.Start();
            }
        }

        // ═══════════════════════════════════════════════════════════════════
        //  COM Scan
        // ═══════════════════════════════════════════════════════════════════
        private void _StartScan()
        {
            var ports = SerialPort.GetPortNames();
            // With no ports there are no threads to report back, so the scan counts as done at
            // once.
            if (ports.Length == 0) { _scanDone = true; return; }

            // Shared countdown of probes still running; Interlocked keeps the decrements correct
            // across threads, so exactly one thread sees zero.
            int remaining = ports.Length;
            foreach (string p in ports)
            {
                var thread = new Thread(() =>
                {
                    // Ports are probed in parallel, so the total wait is about the slowest single
                    // probe, not the sum of all of them.
                    var res = ModbusService.ProbePort(p, PritezoBaud, PritezoSlave);
                    if (res.found)
                        lock (App.PortLabels)
                        { App.PortLabels[p] = $"{p}  PRITEZO  ({res.serial})"; }

                    // The last probe to finish sets the flag through the dispatcher, so the flag
                    // is only ever written on the UI thread.
                    if (Interlocked.Decrement(ref remaining) == 0)
                        Dispatcher.Invoke(() => _scanDone = true);
                })
                { IsBackground = true, Name = "Probe-" + p };
                thread.Start();
            }
        }

        // ═══════════════════════════════════════════════════════════════════
        //  Update check — non-blocking background task
        // ═══════════════════════════════════════════════════════════════════
        private async void _StartUpdateCheck()
        {
            // Started from the UI thread, the code after the await resumes there, and finally sets
            // the flag whether the check succeeds or throws.
            try   { await UpdateService.CheckAsync(); }
            catch { /* soft fail — never block splash */ }
            finally { _updateDone = true; }
        }

        // ═══════════════════════════════════════════════════════════════════
        //  Draw arc
        // ═══════════════════════════════════════════════════════════════════
        private void _DrawArc(double fraction)
        {
            if (fraction <= 0)
            {
                ProgressArc.Data = null;
                return;
            }

            var inv = CultureInfo.InvariantCulture;
            string pathData;

            // A full circle is drawn as two half-circle arcs, because a single arc whose start and
            // end are the same point draws nothing.
            if (fraction >= 1.0)
            {
                pathData = $"M {Cx},{Cy - R} " +
                           $"A {R},{R} 0 0 1 {Cx},{Cy + R} " +
                           $"A {R},{R} 0 0 1 {Cx},{Cy - R}";
            }
            else
            {
                double angle = fraction * 2 * Math.PI;
                double ex = Cx + R * Math.Sin(angle);
                double ey = Cy - R * Math.Cos(angle);
                // The large-arc flag makes the path take the long way round once more than half
                // the ring is filled.
                int large = fraction > 0.5 ? 1 : 0;
                // For fraction 0.25 the angle is π/2 and the end point is (170, 90), giving "M
                // 90,10 A 80,80 0 0 1 170.00,90.00".
                pathData = string.Format(inv,
                    "M {0},{1} A {2},{2} 0 {3} 1 {4:F2},{5:F2}",
                    Cx, Cy - R, R, large, ex, ey);
            }

            ProgressArc.Data = Geometry.Parse(pathData);
        }

        private void _OpenMain()
        {
            var main = new MainWindow();
            Application.Current.MainWindow = main;
            main.Show();
            // The new window becomes the application's main window and is shown before the splash
            // closes itself.
            Close();
        }
    }
}
