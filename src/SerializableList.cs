/*
 * Wraps a List<T> in a field so it serializes as a JSON object.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

[System.Serializable]
public class SerializableList<T>
{
    [JsonProperty]
    public List<T> list;
}
