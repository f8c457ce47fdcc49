/*
 * Static helpers that store flags, a try counter and a card offset in PlayerPrefs, and convert
 * messages to and from JSON with Newtonsoft.
 */
using UnityEngine;
using Newtonsoft.Json;

public class DataHandler : MonoBehaviour {
    public static void SaveData(string keyName, bool value) {
        // Booleans are stored as 1 or 0, and GetData reads a missing key as false.
        PlayerPrefs.SetInt(keyName, value ? 1 : 0);
    }

    public static bool GetData(string keyName) {
        return PlayerPrefs.GetInt(keyName) != 0;
    }

    public static int GetAvailableTries() {
        // Returns 10 when no count has been saved.
        return PlayerPrefs.GetInt("availableTries", 10);
    }

    public static void SetAvailableTries(int tries) {
        PlayerPrefs.SetInt("availableTries", tries);
    }

    public static float GetCardOffset() {
        return PlayerPrefs.GetFloat("card offset");
    }

    public static void SaveCardOffset(float value) {
        PlayerPrefs.SetFloat("card offset", value);
    }

    public static string CreateJsonMessage(string sessionID, string message, object data, string checksum) {
        // The serialized property names match the parameter names: sessionID, message, data and
        // checksum.
        var messageData = new {
            sessionID = sessionID,
            message = message,
            data = data,
            checksum = checksum
        };

        return JsonConvert.SerializeObject(messageData);
    }

    public static string WriteJsonMessage<T>(T messageObject) {
        return JsonConvert.SerializeObject(messageObject);
    }

    public static T ReadJsonMessage<T>(string message) {
        return JsonConvert.DeserializeObject<T>(message);
    }
}
