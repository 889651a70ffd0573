/*
 * Declares a codec enumeration, with H264 fixed at 5 rather than following on, and an event point
 * struct that carries native text pointers with their sizes.
 */
using System;

using UnityEngine;

namespace CriMana
{
  public enum CodecType
  {
    Unknown,
    SofdecPrime,

		H264 = 5
  }

  public struct EventPoint
  {
    public IntPtr cueName;
    public uint cueNameSize;
    public ulong time;
    public ulong tunit;
    public int type;
    public IntPtr paramString;
    public uint paramStringSize;
    public uint cntCallback;
  }
}
