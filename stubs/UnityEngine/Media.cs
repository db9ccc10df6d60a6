// Stand-in for Unity's Animator, AudioSource, AudioClip, Camera and Debug: states, parameters and sounds kept in frame time, logs to the console.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        public float speed = 1f;
        private readonly Dictionary<int, (string state, double playedAt)> layers = new Dictionary<int, (string, double)>();
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();

        public void Play(string stateName, int layer = -1)
        {
            layers[Math.Max(layer, 0)] = (stateName, Time.now);
        }

        /// <summary>
        /// Parameters are only stored: nothing reads them, so the state changes only through Play,
        /// whereas Unity's controller makes transitions on them.
        /// </summary>
        public void SetInteger(string name, int value)
        {
            parameters[name] = value;
        }

        public void SetBool(string name, bool value)
        {
            parameters[name] = value;
        }

        // a state lasts one second at speed 1
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (!layers.TryGetValue(layerIndex, out var current)) return new AnimatorStateInfo("", 0f);
            return new AnimatorStateInfo(current.state, (float)((Time.now - current.playedAt) * speed));
        }
    }

    public struct AnimatorStateInfo
    {
        private readonly string state;

        internal AnimatorStateInfo(string state, float normalizedTime)
        {
            this.state = state;
            this.normalizedTime = normalizedTime;
        }

        public float normalizedTime { get; }

        public bool IsName(string name)
        {
            return state == name;
        }
    }

    public class AudioClip : Object
    {
        public float length;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        private double playedAt = double.NegativeInfinity;

        // playing from Play until the clip's length has passed, or Stop
        public bool isPlaying
        {
            get { return clip && Time.now < playedAt + clip.length; }
        }

        public void Play()
        {
            playedAt = Time.now;
        }

        public void Stop()
        {
            playedAt = double.NegativeInfinity;
        }
    }

    public class Camera : Behaviour
    {
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine("[Info   : Unity Log] " + message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("[Error  : Unity Log] " + message);
        }
    }
}
