/*
 * Stand-in for the game's engine (UnityEngine): the plain value types and the immediate-mode GUI
 * state that the mod touches. Nothing is rendered; Verse.UIRoot records what is drawn.
 */
using System;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
        public override string ToString() => $"({x:0},{y:0} {width:0}x{height:0})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
        public static Color yellow => new Color(1f, 0.92f, 0.016f);
    }

    public class Texture2D
    {
        public string name;
        public Texture2D(string name) { this.name = name; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
    }

    public static class GUI
    {
        public static Color color = Color.white;
    }

    public enum EventType { Repaint, MouseDown }

    /// <summary>The input of the current frame: a click at mousePosition (screen), shift held or not.</summary>
    public class Event
    {
        public static Event current = new Event();
        public EventType type;
        public Vector2 mousePosition;
        public bool shift;
        public void Use() => type = EventType.Repaint;
    }
}
