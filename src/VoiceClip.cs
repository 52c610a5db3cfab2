/*
 * Holds a clip's PCM bytes and rate; Seconds counts two bytes per sample.
 */
using System.IO;
using UnityEngine;

namespace TorreMex
{
    internal sealed class VoiceClip
    {
        public int Rate;
        public byte[] Pcm;
        public string File;
        public float Seconds => Pcm.Length / 2f / Rate;
    }
}
