/*
 * Makes sure a settings file exists at the given path and fills in any settings it is missing from
 * a template. Existing values are never changed.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VideoOS.Installation.Manager.LocalService.InfrastructureSetup
{
    public static class ServerSettingsInitializer
    {
        /// <summary>
        /// Ensures the ProgramData settings file exists. If it does not exist it copies the template.
        /// If it exists, backfills any properties present in the template but missing from the file.
        /// </summary>
        public static bool EnsureSettingsFile(string programDataSettingsPath, string templateSettingsPath)
        {
            if (!File.Exists(programDataSettingsPath))
            {
                File.Copy(templateSettingsPath, programDataSettingsPath);
                return true;
            }

            if (!File.Exists(templateSettingsPath))
            {
                return false;
            }

            var existingRoot = JsonNode.Parse(File.ReadAllText(programDataSettingsPath)) as JsonObject;
            var templateRoot = JsonNode.Parse(File.ReadAllText(templateSettingsPath)) as JsonObject;

            // A root that is valid JSON but not an object, such as an array, is left untouched.
            // JSON that cannot be parsed throws.
            if (existingRoot is null || templateRoot is null)
            {
                return false;
            }

            if (!BackfillMissingKeys(templateRoot, existingRoot))
            {
                return false;
            }

            // The file is rewritten only when a key was added, and the output is indented.
            var options = new JsonSerializerOptions { WriteIndented = true };
            File.WriteAllText(programDataSettingsPath, existingRoot.ToJsonString(options));
            return true;
        }

        /// <summary>
        /// Recurses only where both sides hold objects. Arrays and values are never merged. For
        /// example, template {"A":{"B":1,"C":2}} and target {"A":{"B":5}} give {"A":{"B":5,"C":2}}.
        /// </summary>
        private static bool BackfillMissingKeys(JsonObject template, JsonObject target)
        {
            bool changed = false;

            foreach (var kvp in template)
            {
                if (!target.ContainsKey(kvp.Key))
                {
                    // The value is cloned because a node that already belongs to the template
                    // cannot also be attached to the target.
                    target[kvp.Key] = kvp.Value?.DeepClone();
                    changed = true;
                }
                else if (kvp.Value is JsonObject templateChild && target[kvp.Key] is JsonObject targetChild)
                {
                    changed |= BackfillMissingKeys(templateChild, targetChild);
                }
            }

            return changed;
        }
    }
}
