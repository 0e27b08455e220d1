/*
 * Keeps, under one lock, the built-in metadata schemas, the custom schema document, their merged
 * list and, per builder, a search schema list with a key map. Initialize and UpdateCustomSchema
 * replace the custom schemas and rebuild everything derived from them; readers get new lists.
 * PatchCustomMetadataSchemas applies add, replace and remove patches to a copy, hands the result
 * to onSave outside the lock, and adopts it only when onSave returns. Until Initialize runs,
 * builders is empty and the search lookups return empty or null.
 */
using System.Text.Json;
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.Models.Search;

namespace CYLAREX.VALRINEX.Hub.Services
{
    /// <summary>
    /// Built-in metadata schemas (the shipped data file, or the ones given to Initialize) merged
    /// with the custom schemas of the document AssetRepositoryDefs.MetadataSchemaDocId, and the
    /// search schema lists built from the merged list (0: asset, 1: clip).
    /// </summary>
    public class MetadataSchemaHelper : IMetadataSchemaHelper
    {
        /// <summary>
        /// Read from a Data folder under the application base directory when Initialize gets no
        /// schemas.
        /// </summary>
        private const string DataFileName = "metadata-schemas.json";

        /// <summary>
        /// Every public member reads or replaces the fields below only inside lock(sync).
        /// </summary>
        private readonly object sync = new();
        private List<MetadataSchema> builtIn = [];
        private MetadataSchemaDocument custom = new() { id = AssetRepositoryDefs.MetadataSchemaDocId, rev = string.Empty, schemas = [] };
        private List<MetadataSchema> merged = [];
        /// <summary>
        /// One delegate per search schema list; a delegate's index here is the type argument that
        /// GetSearchSchemas and FindSearchSchema take.
        /// </summary>
        private GetSearchDataSchemaListDelegate[] builders = [];
        private List<List<SearchDataSchema>> searchSchemas = [];
        /// <summary>
        /// Parallel to searchSchemas: one key-to-entry map per list.
        /// </summary>
        private List<Dictionary<string, SearchDataSchema>> searchSchemaMaps = [];

        public List<MetadataSchema> Initialize(List<MetadataSchema>? schemas, MetadataSchemaDocument custom, GetSearchDataSchemaListDelegate[] searchSchemaBuilders)
        {
            // The file is read before the lock is taken, so readers are not blocked by it; if
            // opening it throws, the held state stays as it was.
            var builtInSchemas = schemas ?? _LoadBuiltIn();
            lock (sync)
            {
                builtIn = builtInSchemas;
                // A null builder array counts as empty, which makes both search lookups return
                // empty or null.
                builders = searchSchemaBuilders ?? [];
                _SetCustom(custom);
                // A new list of the merged schemas, so the caller cannot add or remove entries in
                // the held one.
                return [.. merged];
            }
        }

        public List<SearchDataSchema> GetSearchSchemas(int type)
        {
            lock (sync)
            {
                // An out-of-range type, negative included, gives an empty list rather than
                // throwing.
                return type >= 0 && type < searchSchemas.Count ? [.. searchSchemas[type]] : [];
            }
        }

        public SearchDataSchema? FindSearchSchema(int type, string key)
        {
            lock (sync)
            {
                if (type < 0 || type >= searchSchemaMaps.Count)
                {
                    return null;
                }
                // Lookup uses the dictionary's default comparer, so keys must match exactly, case
                // included.
                return searchSchemaMaps[type].TryGetValue(key, out var schema) ? schema : null;
            }
        }

        public MetadataSchemaList GetMetadataSchemaList(bool? isCustom)
        {
            lock (sync)
            {
                // rev is the custom document's revision whatever isCustom is; null gives the
                // merged list, true only custom, false only built-in.
                return new MetadataSchemaList
                {
                    rev = custom.rev,
                    schemas = isCustom switch
                    {
                        null => [.. merged],
                        true => [.. custom.schemas],
                        false => [.. builtIn],
                    },
                };
            }
        }

        public List<MetadataSchema> UpdateCustomSchema(MetadataSchemaDocument custom)
        {
            lock (sync)
            {
                _SetCustom(custom);
                return [.. merged];
            }
        }

        public MetadataSchemaList PatchCustomMetadataSchemas(MetadataSchemaArrayPatchRequest patchReq, bool? isCustom, Action<MetadataSchemaDocument, List<MetadataSchema>> onSave)
        {
            MetadataSchemaDocument newDoc;
            List<MetadataSchema> newMerged;
            lock (sync)
            {
                // Built-in keys decide which patches are refused and which become overrides;
                // built-in schemas with a null key are left out.
                var builtInKeys = builtIn.Where(x => x.key != null).Select(x => x.key!).ToHashSet();
                // The held schemas are private copies and the patches replace them, never change
                // them, so a new list of the same schemas is enough.
                List<MetadataSchema> customSchemas = [.. custom.schemas];
                foreach (var patch in patchReq.patches ?? [])
                {
                    // A key on the patch wins over the key inside its value; _PatchValue writes
                    // this key into the stored copy.
                    var key = patch.key ?? patch.value?.key;
                    if (string.IsNullOrEmpty(key))
                    {
                        throw new EHubException(EHubError.BadRequest, $"The key of a '{patch.op}' patch is missing.");
                    }
                    // Searched after every earlier patch of the request, so patches see each
                    // other: add x then remove x leaves no x.
                    var idx = customSchemas.FindIndex(x => x.key == key);
                    switch (patch.op)
                    {
                        case "add":
                            if (builtInKeys.Contains(key))
                            {
                                throw new EHubException(EHubError.BadRequest, $"The built-in schema '{key}' cannot be added.");
                            }
                            if (idx >= 0)
                            {
                                throw new EHubException(EHubError.AlreadyExisted, $"The schema '{key}' already exists.");
                            }
                            customSchemas.Add(_PatchValue(patch, key));
                            break;
                        case "replace":
                            // Replaces an existing custom schema in place; for a built-in key with
                            // no custom schema it adds an override, which _Merge puts in the
                            // built-in's position.
                            if (idx >= 0)
                            {
                                customSchemas[idx] = _PatchValue(patch, key);
                            }
                            else if (builtInKeys.Contains(key))
                            {
                                // A custom schema of a built-in key overrides the built-in one.
                                customSchemas.Add(_PatchValue(patch, key));
                            }
                            else
                            {
                                throw new EHubException(EHubError.NotFound, $"The schema '{key}' does not exist.");
                            }
                            break;
                        case "remove":
                            // Removing a custom override of a built-in key is allowed and brings
                            // the built-in schema back into the merged list.
                            if (idx >= 0)
                            {
                                customSchemas.RemoveAt(idx);
                            }
                            else if (builtInKeys.Contains(key))
                            {
                                throw new EHubException(EHubError.BadRequest, $"The built-in schema '{key}' cannot be removed.");
                            }
                            else
                            {
                                throw new EHubException(EHubError.NotFound, $"The schema '{key}' does not exist.");
                            }
                            break;
                        default:
                            throw new EHubException(EHubError.BadRequest, $"Unknown patch operation '{patch.op}' for '{key}'.");
                    }
                }
                // The document keeps the old rev, created and modified values.
                newDoc = new MetadataSchemaDocument
                {
                    id = AssetRepositoryDefs.MetadataSchemaDocId,
                    rev = custom.rev,
                    created = custom.created,
                    modified = custom.modified,
                    schemas = customSchemas,
                };
                // Merged under the same lock as the key checks, from the same builtIn list.
                newMerged = _Merge(builtIn, customSchemas);
            }

            // The caller saves the document and sets its new revision; a throw leaves the state as
            // it was.
            onSave(newDoc, newMerged);

            // Reached only when onSave returns; newMerged is adopted as is and the search lists
            // are rebuilt from it.
            lock (sync)
            {
                custom = newDoc;
                _SetMerged(newMerged);
            }
            // Reads again under its own lock and builds the result from the state held at that
            // moment.
            return GetMetadataSchemaList(isCustom);
        }

        /// <summary>
        /// Replaces the custom schemas and rebuilds the merged and search schema lists.
        /// </summary>
        private void _SetCustom(MetadataSchemaDocument doc)
        {
            // Each schema is copied and marked isCustom, so later changes to the caller's document
            // do not reach the held state; a null list counts as empty.
            var schemas = (doc.schemas ?? []).Select(_Clone).ToList();
            custom = new MetadataSchemaDocument
            {
                id = doc.id ?? AssetRepositoryDefs.MetadataSchemaDocId,
                rev = doc.rev,
                created = doc.created,
                modified = doc.modified,
                schemas = schemas,
            };
            // builtIn must already be set, which is why Initialize assigns it before calling this.
            _SetMerged(_Merge(builtIn, schemas));
        }

        /// <summary>
        /// Sets the merged schema list and rebuilds the search schema lists from it.
        /// </summary>
        private void _SetMerged(List<MetadataSchema> schemas)
        {
            merged = schemas;
            // Every builder gets the same merged list; a builder's position becomes its type
            // number.
            searchSchemas = builders.Select(b => b(merged)).ToList();
            searchSchemaMaps = searchSchemas.Select(l =>
            {
                var map = new Dictionary<string, SearchDataSchema>();
                foreach (var s in l)
                {
                    // Indexer assignment, not Add, so a repeated key keeps the last entry instead
                    // of throwing.
                    map[s.key] = s;
                }
                return map;
            }).ToList();
        }

        /// <summary>
        /// The built-in schemas with custom ones in place of those of the same key, then the other
        /// custom schemas.
        /// </summary>
        private static List<MetadataSchema> _Merge(List<MetadataSchema> builtIn, List<MetadataSchema> customSchemas)
        {
            // When custom schemas share a key, the later one is kept here.
            var byKey = new Dictionary<string, MetadataSchema>();
            foreach (var s in customSchemas.Where(x => x.key != null))
            {
                byKey[s.key!] = s;
            }
            var result = new List<MetadataSchema>();
            var used = new HashSet<string>();
            foreach (var s in builtIn)
            {
                if (s.key != null && byKey.TryGetValue(s.key, out var c))
                {
                    // If a built-in key appears twice, only its first position gets the override
                    // and the later duplicate is dropped.
                    if (used.Add(s.key))
                    {
                        result.Add(c);
                    }
                }
                else
                {
                    result.Add(s);
                }
            }
            foreach (var s in customSchemas)
            {
                // Keyless custom schemas are always appended; a keyed one only if it overrode no
                // built-in and is the one byKey holds. Example: built-in [a, b] and custom [b', c,
                // c''] give [a, b', c''].
                if (s.key == null || (!used.Contains(s.key) && byKey[s.key] == s))
                {
                    result.Add(s);
                }
            }
            return result;
        }

        private static MetadataSchema _PatchValue(MetadataSchemaPatch patch, string key)
        {
            if (patch.value == null)
            {
                throw new EHubException(EHubError.BadRequest, $"The value of the '{patch.op}' patch of '{key}' is missing.");
            }
            // The stored copy is separate from the request's object and is marked custom.
            var schema = _Clone(patch.value);
            schema.key = key;
            return schema;
        }

        /// <summary>
        /// A copy marked as custom.
        /// </summary>
        private static MetadataSchema _Clone(MetadataSchema schema)
        {
            // A JSON round trip copies every serialized property; the null-forgiving operator
            // relies on a serialized schema object not deserializing to null.
            var clone = JsonSerializer.Deserialize<MetadataSchema>(JsonSerializer.Serialize(schema))!;
            clone.isCustom = true;
            return clone;
        }

        private static List<MetadataSchema> _LoadBuiltIn()
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Data", DataFileName);
            using var stream = File.OpenRead(path);
            // A file holding JSON null gives an empty list.
            return JsonSerializer.Deserialize<List<MetadataSchema>>(stream) ?? [];
        }
    }
}
