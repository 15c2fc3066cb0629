/*
 * Performs a three-way merge of a configuration object from the version a client started from
 * (baseline), the one it wants to save (requested) and the one now stored (current). All three are
 * serialized to JSON trees, merged recursively and deserialized back into T. Fields changed only
 * by the request take its value, and fields changed only elsewhere keep current. Where both sides
 * changed a field differently, objects merge key by key and id-keyed arrays merge by id; anything
 * else raises InvalidOperationException.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StartupMonitor.Shared.Models;

internal static class ConfigurationMerge
{
    public static T Merge<T>(T baseline, T requested, T current, JsonSerializerOptions options) where T : class
    {
        var node = MergeNode(
            JsonSerializer.SerializeToNode(baseline, options),
            JsonSerializer.SerializeToNode(requested, options),
            JsonSerializer.SerializeToNode(current, options),
            "$ ");

        return JsonSerializer.Deserialize<T>(node!, options)
            ?? throw new JsonException("Не удалось объединить снимок конфигурации.");
    }

    private static JsonNode? MergeNode(JsonNode? baseline, JsonNode? requested, JsonNode? current, string path)
    {
        // The request left this field alone, so the stored value wins; with baseline 30, requested
        // 30 and current 45, the result is 45.
        if (JsonNode.DeepEquals(baseline, requested))
        {
            return current?.DeepClone();
        }
        // Only the request changed it, or both sides made the same change; with baseline 30,
        // current 30 and requested 60, the result is 60.
        if (JsonNode.DeepEquals(baseline, current) || JsonNode.DeepEquals(requested, current))
        {
            return requested?.DeepClone();
        }
        if (baseline is JsonObject baselineObject && requested is JsonObject requestedObject && current is JsonObject currentObject)
        {
            // Starting from a copy of current keeps the keys that only current has.
            var merged = (JsonObject)currentObject.DeepClone()!;
            foreach (var key in baselineObject.Select(item => item.Key).Union(requestedObject.Select(item => item.Key)))
            {
                merged[key] = MergeNode(baselineObject[key], requestedObject[key], currentObject[key], $"{path}.{key}");
            }
            return merged;
        }
        if (baseline is JsonArray baselineArray && requested is JsonArray requestedArray && current is JsonArray currentArray
            && CanIndex(baselineArray) && CanIndex(requestedArray) && CanIndex(currentArray))
        {
            // Reached only when every element of all three arrays has a unique, non-blank string
            // id, so ToDictionary cannot meet a duplicate.
            var baselineItems = baselineArray.ToDictionary(GetId, StringComparer.Ordinal);
            var requestedItems = requestedArray.ToDictionary(GetId, StringComparer.Ordinal);
            var result = new JsonArray();
            var seenIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in currentArray)
            {
                var id = GetId(item);
                seenIds.Add(id);
                // An item that was in the baseline is kept only if the request still has it, so a
                // deletion by the request wins.
                if (baselineItems.TryGetValue(id, out var initial))
                {
                    if (requestedItems.TryGetValue(id, out var updated))
                    {
                        result.Add(MergeNode(initial, updated, item, $"{path}[{id}]"));
                    }
                }
                else
                {
                    // An item missing from the baseline was added elsewhere in the meantime and is
                    // kept as is.
                    result.Add(item?.DeepClone());
                }
            }
            // Items added by the request go after current's items, and seenIds stops any id from
            // appearing twice.
            foreach (var item in requestedArray)
            {
                var id = GetId(item);
                if (!baselineItems.ContainsKey(id) && seenIds.Add(id))
                {
                    result.Add(item?.DeepClone());
                }
            }
            return result;
        }
        // Both sides changed a scalar, or the node kinds differ; with baseline 30, requested 60
        // and current 45, this throws.
        throw new InvalidOperationException($"Конфликт параллельного изменения поля {path.Trim()}; загрузите актуальные данные и повторите операцию.");
    }

    /// <summary>
    /// An empty array passes because All is true for no elements.
    /// </summary>
    private static bool CanIndex(JsonArray items)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        return items.All(item => item is JsonObject obj
            && obj["id"] is JsonValue value
            && value.TryGetValue<string>(out var id)
            && !string.IsNullOrWhiteSpace(id)
            && ids.Add(id));
    }

    /// <summary>
    /// After CanIndex has passed, each element has a string id, so the throw is only a guard.
    /// </summary>
    private static string GetId(JsonNode? item) =>
        item?["id"]?.GetValue<string>() ?? throw new JsonException("В объединяемой записи отсутствует Id.");
}
