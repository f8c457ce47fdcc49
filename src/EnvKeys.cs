/// <summary>
/// Three environment settings, given fixed explicit keys from zero to two.
/// </summary>
public enum EnvKeys {
    hostUrl=0,
    baseApiUrl = 1,
    stripeUrl = 2,
}
