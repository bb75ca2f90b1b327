using System;
using System.IO;
using System.Runtime.InteropServices;
using Example;
using RoR2;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PlagueDoctor.Tests
{
    /// <summary>Starts the plug-in once, as the example does, and gives each test a new run.</summary>
    internal static class Game
    {
        private static readonly StringWriter _output = new StringWriter();
        private static readonly string _voiceLog = Path.Combine(Path.GetTempPath(), $"winmm-{Environment.ProcessId}.log");

        /// <summary>What the plug-in logged while it started and loaded content.</summary>
        public static readonly string StartOutput;

        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        static Game()
        {
            setenv("WINMM_LOG", _voiceLog, 1);
            Console.SetOut(_output);
            Host.Start();
            StartOutput = _output.ToString();
        }

        /// <summary>Ends any run, then starts one with a new doctor at the origin aiming along +z, crits off.</summary>
        public static CharacterBody NewRun()
        {
            if (Run.instance) Host.EndRun();
            CharacterBody doctor = Host.StartRun();
            doctor.crit = 0f;
            _output.GetStringBuilder().Clear();
            File.Delete(_voiceLog);
            return doctor;
        }

        /// <summary>What was printed (log, damage, heal, death and state lines) since the run began.</summary>
        public static string Output => _output.ToString();

        /// <summary>winmm's lines since the run began.</summary>
        public static string[] Voice => File.Exists(_voiceLog) ? File.ReadAllLines(_voiceLog) : new string[0];

        public static CharacterBody Enemy(string name, float x, float z, float health = 1000f) => Host.Enemy(name, x, z, health);

        public static void Wait(float seconds) => Engine.Run(seconds);

        /// <summary>Presses a skill's button (0 primary .. 3 special) for one step.</summary>
        public static void Press(int slot) => Host.Hold(slot, 0f);
    }
}
