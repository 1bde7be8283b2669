// Stand-in for UnityEngine's Mathf and the Il2Cpp interop's Il2CppSystem list, as src/ModMain.cs uses them.
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

        // Unity rounds halves to the even number, as Math.Round does.
        public static int RoundToInt(float f) => (int)Math.Round(f);

        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
    }
}
