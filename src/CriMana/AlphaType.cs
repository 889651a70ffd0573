/*
 * Lists four alpha composition kinds as enum values numbered 0 to 3.
 */
using UnityEngine;

namespace CriMana
{
  public enum AlphaType
  {
    CompoOpaq,
    CompoAlphaFull,
    CompoAlpha3Step,
    CompoAlpha32Bit
  }
}
