using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using FMMediaFormatsLib;
using FMMediaSourceLib;
using PlayerLib;

namespace PlayerExample
{
    /// <summary>
    /// A host of one Player: it opens a stand-in source of the length and frame rate given on the
    /// command line (seconds, frames per second; 10 and 25 by default) and writes Player's events to
    /// the console.
    /// </summary>
    public class ExampleForm : Form
    {
        private readonly Player m_Player = new Player(new TraceSwitch("Player", "PlayerLib example"));
        private readonly TrackBar m_Position = new TrackBar();
        private readonly Label m_Time = new Label();

        public ExampleForm(double seconds, double framesPerSecond)
        {
            Text = "PlayerLib example";
            ClientSize = new Size(640, 420);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Bottom;
            buttons.AutoSize = true;
            // Play and SceneSearchStart return bool, so they are wrapped in lambdas that drop the
            // result; Pause and Stop fit Action as method groups.
            AddButton(buttons, "Play", () => m_Player.Play());
            AddButton(buttons, "Pause", m_Player.Pause);
            AddButton(buttons, "Stop", m_Player.Stop);
            // Step takes 0 to go back one frame and 1 to go forward one frame.
            AddButton(buttons, "Step back", () => m_Player.Step(0));
            AddButton(buttons, "Step forward", () => m_Player.Step(1));
            AddButton(buttons, "Scene search", () => m_Player.SceneSearchStart());
            m_Time.AutoSize = true;
            buttons.Controls.Add(m_Time);

            m_Position.Dock = DockStyle.Bottom;
            // The slider runs from 0 to 100, matching the percent scale of CurrentTimeInPercent.
            m_Position.Maximum = 100;
            m_Position.TickStyle = TickStyle.None;
            // Scroll is raised only when the user moves the slider, not when Value is set in code,
            // so the update in the CurrentTimeChange handler does not start another seek.
            m_Position.Scroll += (sender, e) => m_Player.CurrentTimeInPercent = m_Position.Value;

            m_Player.Dock = DockStyle.Fill;
            Controls.Add(m_Player);
            Controls.Add(m_Position);
            Controls.Add(buttons);

            m_Player.CurrentTimeChange += () =>
            {
                m_Time.Text = m_Player.CurrentTimeString;
                // TrackBar.Value throws outside Minimum to Maximum, so the percent is clamped to 0
                // to 100 first; the cast then truncates, so 65.5 shows as 65.
                m_Position.Value = (int)Math.Max(0.0, Math.Min(100.0, m_Player.CurrentTimeInPercent));
            };
            m_Player.Loaded += () => Console.WriteLine("Loaded: " + m_Player.SourceDuration);
            m_Player.Stoped += () => Console.WriteLine("PlayState: " + m_Player.PlayState);
            m_Player.Error += text => Console.WriteLine("Error: " + text);
            m_Player.SeekStatusChange += begin => Console.WriteLine("Seeking: " + begin);
            m_Player.SceneSearchingCnange += searching => Console.WriteLine("Scene search: " + searching);
            m_Player.Maximized += () => Console.WriteLine("Maximized");
            m_Player.Closed += () => Console.WriteLine("Closed");

            // Seconds become player units (microseconds): the default 10 s gives 10,000,000 units
            // at 25 frames per second.
            m_Player.Open(new MediaSource((long)(seconds * 1000000), new FormatCodecVideo(framesPerSecond)));
        }

        private static void AddButton(FlowLayoutPanel buttons, string text, Action click)
        {
            Button button = new Button();
            button.Text = text;
            button.AutoSize = true;
            button.Click += (sender, e) => click();
            buttons.Controls.Add(button);
        }

        /// <summary>
        /// WinForms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // InvariantCulture makes "2.5" parse the same on any locale; text that is not a number
            // throws here, before the window opens.
            double seconds = args.Length > 0 ? double.Parse(args[0], CultureInfo.InvariantCulture) : 10;
            double framesPerSecond = args.Length > 1 ? double.Parse(args[1], CultureInfo.InvariantCulture) : 25;
            Application.Run(new ExampleForm(seconds, framesPerSecond));
        }
    }
}
