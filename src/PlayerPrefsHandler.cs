/*
 * Static wrappers around PlayerPrefs for auth tokens, user details, boolean flags and the five
 * subscription fields. Nothing is cached here; each call reads or writes PlayerPrefs directly.
 */
using UnityEngine;

public class PlayerPrefsHandler
{
    public static string ID_TOKEN = "IdToken";
    public static string REFRESH_TOKEN = "RefreshToken";
    public static string UUID = "UUID";

    /// <summary>
    /// DISPLAY_NAME differs from the key SaveSubscriptionData uses (display_name), while EMAIL and
    /// emailKey are both "email" and so share one entry.
    /// </summary>
    public static string DISPLAY_NAME = "displayName";
    public static string EMAIL = "email";

    private const string typeKey = "type";
    private const string emailKey = "email";
    private const string displayNameKey = "display_name";
    private const string packageNameKey = "package_name";
    private const string subscriptionIDKey = "subscription_id";

    public static void SaveData(string keyName, bool value)
    {
        PlayerPrefs.SetInt(keyName, value ? 1 : 0);
    }

    /// <summary>
    /// Overwrites all five entries; the last argument is saved under subscription_id.
    /// </summary>
    public static void SaveSubscriptionData(string type, string email, string displayName, string packageName, string annualSubscriptionProductId)
    {
        PlayerPrefs.SetString(typeKey, type);
        PlayerPrefs.SetString(emailKey, email);
        PlayerPrefs.SetString(displayNameKey, displayName);
        PlayerPrefs.SetString(packageNameKey, packageName);
        PlayerPrefs.SetString(subscriptionIDKey, annualSubscriptionProductId);
    }

    /// <summary>
    /// Missing keys read as false, since GetInt returns 0 for them.
    /// </summary>
    public static bool GetData(string keyName)
    {
        return PlayerPrefs.GetInt(keyName) != 0;
    }

    public static UserInfo GetSubcriptionData()
    {
        // Missing entries come back as empty strings, not null.
        return new UserInfo
        {
            display_name = PlayerPrefs.GetString(displayNameKey),
            email = PlayerPrefs.GetString(emailKey),
            type = PlayerPrefs.GetString(typeKey),
            package_name = PlayerPrefs.GetString(packageNameKey),
            subscription_id = PlayerPrefs.GetString(subscriptionIDKey),
        };
    }

    /// <summary>
    /// Returns true even when the stored value is empty or zero.
    /// </summary>
    public static bool HasValueSaved(string key)
    {
        return PlayerPrefs.HasKey(key);
    }

    public static string GetStringValue(string key)
    {
        return PlayerPrefs.GetString(key);
    }

    public static void SetStringValue(string key, string value)
    {
        PlayerPrefs.SetString(key, value);
    }

    public static void DeleteKey(string key)
    {
        PlayerPrefs.DeleteKey(key);
    }
}
