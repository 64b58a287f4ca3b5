using Torridor.Business.DTO.Features;
using Torridor.Business.DTO.Projects;
using Torridor.Business.Exceptions;
using Torridor.Business.Services;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Torridor.Business.Commands
{
    /// <summary>
    /// The versioned contract for serialized command payloads. The current schema
    /// version is written into every payload; reading a payload maps an older
    /// payload's values onto current models before its snapshots are restored.
    /// </summary>
    internal static class CommandPayloadSchema
    {
        /// <summary>The schema key written with every command payload.</summary>
        public const string SchemaVersionKey = "schemaVersion";

        /// <summary>The schema version this build writes. Bump it whenever a payload's models change shape.</summary>
        public const int CurrentSchemaVersion = 3;

        /// <summary>Records the current schema version in a serializer.</summary>
        public static void WriteSchemaVersion(ICommandSerializer serializer)
        {
            // Written into every payload; ReadVersion treats a payload without it as version 1.
            serializer.SerializeObject(CurrentSchemaVersion, SchemaVersionKey);
        }

        /// <summary>
        /// Reads a payload's schema version; a payload written before versioning existed reads 1.
        /// A payload stamped by a NEWER build (its version is greater than this build's
        /// <see cref="CurrentSchemaVersion"/>) throws: its shape is unknown here.
        /// </summary>
        public static int ReadVersion(ICommandSerializer serializer)
        {
            int version;
            try
            {
                // An absent stamp means a pre-versioning payload (schema version 1).
                if (!serializer.TryDeSerializeObject(SchemaVersionKey, out version))
                {
                    return 1;
                }
            }
            catch (Exception ex)
            {
                // A malformed stamp (present but unparseable) is treated like a too-new payload:
                // refuse to guess at its shape.
                Console.WriteLine($"CommandPayloadSchema: malformed \"{SchemaVersionKey}\" in a command payload; this build supports schema {CurrentSchemaVersion}. {ex.Message}");
                throw new TorridorValidationException("This edit cannot be undone: its saved data is not readable by this version of Torridor.", ex);
            }
            // Equal or older versions pass; older ones get mapped up in order by the Map methods.
            if (version > CurrentSchemaVersion)
            {
                Console.WriteLine($"CommandPayloadSchema: command payload schema {version} is newer than the supported schema {CurrentSchemaVersion}.");
                throw new TorridorValidationException("This edit was recorded by a newer version of Torridor. Update Torridor to undo it.");
            }
            return version;
        }

        /// <summary>Maps a deserialized feature graph from its payload's schema version to the current models.</summary>
        private static void MapFeatureGraph(int version, List<FeatureDetails> graph)
        {
            // Each step applies only below its version, so a v1 payload passes through every later
            // step in turn.
            if (version < 2)
            {
                LegacyFeatureFields.MapV1(graph);
            }
        }

        /// <summary>Maps a deserialized layer's label templates from its payload's schema version to the current models.</summary>
        private static void MapLayerLabels(int version, ProjectDetailsDto.LayerInfo layer)
        {
            if (version < 2)
            {
                layer.Styles = LegacyLabelTemplates.Rewrite(layer.Styles);
            }
            // Runs after the v2 rewrite, so a v1 layer gets both rewrites in order.
            if (version < 3)
            {
                layer.Styles = LegacyLabelPlacement.Rewrite(layer.Styles, LabelConfigLocation.LayerStyles);
            }
        }

        /// <summary>Maps a deserialized project's label templates from its payload's schema version to the current models.</summary>
        private static void MapProjectLabels(int version, ProjectDetailsDto project)
        {
            if (version < 2)
            {
                project.FeatureLabels = LegacyLabelTemplates.Rewrite(project.FeatureLabels);
                // Unlike the v3 step, this one does not skip null layers.
                project.Layers?.ForEach((l) => l.Styles = LegacyLabelTemplates.Rewrite(l.Styles));
            }
            if (version < 3)
            {
                project.FeatureLabels = LegacyLabelPlacement.Rewrite(project.FeatureLabels, LabelConfigLocation.FeatureLabels);
                project.Layers?.ForEach((l) => { if (l != null) l.Styles = LegacyLabelPlacement.Rewrite(l.Styles, LabelConfigLocation.LayerStyles); });
            }
        }

        /// <summary>
        /// Reads a feature graph entry and maps it to the current models.
        /// </summary>
        public static List<FeatureDetails> ReadFeatures(ICommandSerializer serializer, string key)
        {
            // Throws if the key is missing. The version is read after deserializing, and a too-new
            // payload still throws before it is returned.
            var features = serializer.DeSerializeObject<List<FeatureDetails>>(key);
            // The mapping gets no null guard here, whereas ReadLayer and ReadProject skip null.
            MapFeatureGraph(ReadVersion(serializer), features);
            return features;
        }

        /// <summary>Reads a layer entry and maps its label templates. Null when the stored entry is null.</summary>
        public static ProjectDetailsDto.LayerInfo ReadLayer(ICommandSerializer serializer, string key)
        {
            var layer = serializer.DeSerializeObject<ProjectDetailsDto.LayerInfo>(key);
            if (layer != null) MapLayerLabels(ReadVersion(serializer), layer);
            return layer;
        }

        /// <summary>Reads a project entry and maps its label templates. Null when the stored entry is null.</summary>
        public static ProjectDetailsDto ReadProject(ICommandSerializer serializer, string key)
        {
            var project = serializer.DeSerializeObject<ProjectDetailsDto>(key);
            if (project != null) MapProjectLabels(ReadVersion(serializer), project);
            return project;
        }
    }
}
