// Stand-in for the Unity engine: components receive the engine's messages (Awake, Update,
// OnDestroy) through SendMessage, and Time counts real seconds.
namespace UnityEngine;

using System.Diagnostics;
using System.Reflection;

public class MonoBehaviour
{
    /// <summary>Calls the component's method of that name, public or not, as the engine does.</summary>
    public void SendMessage(string methodName) =>
        GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            ?.Invoke(this, null);
}

public static class Time
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    public static float unscaledTime => (float)Clock.Elapsed.TotalSeconds;
}
