/*
 * Sends messages to Unity's console through Debug, putting a label in front of warnings, errors
 * and hints.
 */
namespace DRAVOLIN.Reporter
{
    public static class Verbose
    {
        public static void ULog(string message)
        {
            UnityEngine.Debug.Log(message);
        }

        public static void UWarning(string message)
        {
            UnityEngine.Debug.LogWarning("WARNING " + message);
        }

        public static void UError(string message)
        {
            UnityEngine.Debug.LogError("ERROR " + message);
        }

        public static void UHint(string message)
        {
            // Hints go through the warning channel, so the console shows them as warnings and only
            // the prefix sets them apart.
            UnityEngine.Debug.LogWarning("HINT " + message);
        }
    }
}
