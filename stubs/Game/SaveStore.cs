// Stands in for the game: the data store a behaviour's SyncData reads and writes in a save.
using System.Text.Json;
using System.Text.Json.Nodes;
using TaleWorlds.CampaignSystem;
using TaleWorlds.ObjectSystem;

namespace Game;

/// <summary>
/// Keeps plain values as JSON, a CampaignTime as its hours, and a game object by its id.
/// </summary>
internal sealed class SaveStore(JsonObject values, bool isLoading) : IDataStore
{
    public bool SyncData<T>(string key, ref T data)
    {
        if (!isLoading)
        {
            values[key] = data switch
            {
                null => null,
                MBObjectBase obj => JsonValue.Create(obj.StringId),
                CampaignTime time => JsonValue.Create(time.ToHours),
                _ => JsonSerializer.SerializeToNode(data)
            };
            return true;
        }
        if (!values.TryGetPropertyValue(key, out JsonNode node))
        {
            return false;
        }
        object value = node == null ? null
            : typeof(MBObjectBase).IsAssignableFrom(typeof(T)) ? MBObjectManager.Instance.GetObject(typeof(T), (string)node)
            : typeof(T) == typeof(CampaignTime) ? new CampaignTime((double)node)
            : node.Deserialize<T>();
        data = (T)value;
        return true;
    }
}
