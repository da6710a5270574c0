// Stand-in for the Unity engine (Unity is the host and is not rebuilt here): the value types and
// Mathf members that BelmeZa MultiSprite calls, with their real arithmetic.
using System;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float aX, float aY)
        {
            x = aX;
            y = aY;
        }

        public static Vector2 zero
        {
            get { return new Vector2(0.0f, 0.0f); }
        }

        public float magnitude
        {
            get { return (float)Math.Sqrt(x * x + y * y); }
        }

        public static Vector2 operator /(Vector2 aVector, float aValue)
        {
            return new Vector2(aVector.x / aValue, aVector.y / aValue);
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float aX, float aY, float aZ)
        {
            x = aX;
            y = aY;
            z = aZ;
        }

        public static Vector3 zero
        {
            get { return new Vector3(0.0f, 0.0f, 0.0f); }
        }

        public static Vector3 one
        {
            get { return new Vector3(1.0f, 1.0f, 1.0f); }
        }

        public static Vector3 Scale(Vector3 aFirst, Vector3 aSecond)
        {
            return new Vector3(aFirst.x * aSecond.x, aFirst.y * aSecond.y, aFirst.z * aSecond.z);
        }

        public static Vector3 operator *(Vector3 aVector, float aValue)
        {
            return new Vector3(aVector.x * aValue, aVector.y * aValue, aVector.z * aValue);
        }
    }

    public struct Vector4
    {
        public float x, y, z, w;

        public Vector4(float aX, float aY, float aZ, float aW)
        {
            x = aX;
            y = aY;
            z = aZ;
            w = aW;
        }

        public static Vector4 zero
        {
            get { return new Vector4(0.0f, 0.0f, 0.0f, 0.0f); }
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        // Degrees; the rotation about z comes first, then about x, then about y.
        public static Quaternion Euler(float aX, float aY, float aZ)
        {
            double lHalf = Math.PI / 360.0;
            double lSx = Math.Sin(aX * lHalf), lCx = Math.Cos(aX * lHalf);
            double lSy = Math.Sin(aY * lHalf), lCy = Math.Cos(aY * lHalf);
            double lSz = Math.Sin(aZ * lHalf), lCz = Math.Cos(aZ * lHalf);
            return new Quaternion
            {
                x = (float)(lSx * lCy * lCz + lCx * lSy * lSz),
                y = (float)(lCx * lSy * lCz - lSx * lCy * lSz),
                z = (float)(lCx * lCy * lSz - lSx * lSy * lCz),
                w = (float)(lCx * lCy * lCz + lSx * lSy * lSz)
            };
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float aR, float aG, float aB, float aA)
        {
            r = aR;
            g = aG;
            b = aB;
            a = aA;
        }

        public static Color white
        {
            get { return new Color(1.0f, 1.0f, 1.0f, 1.0f); }
        }

        public static Color clear
        {
            get { return new Color(0.0f, 0.0f, 0.0f, 0.0f); }
        }

        public static implicit operator Color32(Color aColor)
        {
            return new Color32(ToByte(aColor.r), ToByte(aColor.g), ToByte(aColor.b), ToByte(aColor.a));
        }

        private static byte ToByte(float aValue)
        {
            return (byte)Math.Round(Math.Clamp(aValue, 0.0f, 1.0f) * 255.0f);
        }
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte aR, byte aG, byte aB, byte aA)
        {
            r = aR;
            g = aG;
            b = aB;
            a = aA;
        }

        public static implicit operator Color(Color32 aColor)
        {
            return new Color(aColor.r / 255.0f, aColor.g / 255.0f, aColor.b / 255.0f, aColor.a / 255.0f);
        }
    }

    public static class Mathf
    {
        public const float Rad2Deg = (float)(180.0 / Math.PI);

        public static float Sign(float aValue)
        {
            return aValue >= 0.0f ? 1.0f : -1.0f;
        }

        public static float Acos(float aValue)
        {
            return (float)Math.Acos(aValue);
        }

        public static float Asin(float aValue)
        {
            return (float)Math.Asin(aValue);
        }
    }
}
