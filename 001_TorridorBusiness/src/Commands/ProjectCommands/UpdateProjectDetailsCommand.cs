/*
 * Carries out a project-details edit as an undoable command. Do validates the request, then works
 * inside a transaction: it locks or merges the project's features, snapshots the project, applies
 * the update, and records the new ("template") and prior ("original") project and feature graphs
 * in the serializer payload. Undo reapplies the original graphs with Restore, and Redo reapplies
 * the template graphs with Apply. Each runs in a new transaction that first locks the project's
 * features. VersionProjectEntities reads all four graphs, versions them through a VersionableSet
 * and rewrites the payload. Undo, Redo and versioning all expect Serializer to already hold a
 * payload written by serializeRestorationDto.
 */
using Torridor.Business.Exceptions;
using Torridor.Business.BO;
using Torridor.Business.DTO.Features;
using Torridor.Business.DTO.Projects;
using Torridor.Business.Services;
using System.Collections.Generic;
using System.Text.Json;
using Torridor.Business.Commands;
using System.Data;

namespace Torridor.Business.Commands.ProjectCommands
{
    public class UpdateProjectDetailsCommand : IDisposable, IUpdateProjectDetailsCommand, ICommand
    {
        public IMyProjectsBusinessObject ProjectsBo { get; private set; }
        public ICommandSerializer Serializer { get; private set; }
        public IFeatureBusinessObject FeatureBo { get; private set; }
        public ITorridorRepository Repository { get; private set; }
        public IFeatureWriteGate WriteGate { get; private set; }

        /// <summary>
        /// Payload entry names shared by the writer (serializeRestorationDto) and every reader, so
        /// each graph must be written and read under the same key.
        /// </summary>
        private static string TemplateProjectKey = "template-project";
        private static string OriginalProjectKey = "original-project";
        private static string TemplateFeaturesKey = "template-features";
        private static string OriginalFeaturesKey = "original-features";
        private static string FacesOnlyKey = "faces-only";

        private const string InvalidRequestMessage =
                "This save request is not valid. Reload the page and try again.";

        public UpdateProjectDetailsCommand( IMyProjectsBusinessObject projectsBo, ICommandSerializer Serializer, IFeatureBusinessObject featureBo,
             ITorridorRepository Repository, IFeatureWriteGate WriteGate  )
        {
            ProjectsBo = projectsBo;
            FeatureBo = featureBo;
            this.Serializer = Serializer;
            this.Repository = Repository;
            this.WriteGate = WriteGate;
        }

        public void Dispose()
        {
            ProjectsBo = null;
            FeatureBo = null;
            Serializer = null;
            Repository = null;
            WriteGate = null;
        }

        /// <summary>
        /// Builds the history label. With FacesOnly, 1 feature gives "Regenerate faces (1
        /// facility)", 3 give "(3 facilities)", and a null list counts as 0, giving "(0
        /// facilities)". Otherwise the label is "Update to project " plus the project name. In Do,
        /// Features has already been replaced by the merged list, so the count is the merged
        /// features.
        /// </summary>
        private static string getCommandResultDescription(ProjectSegmentationUpate template)
        {
            int featureCount = template.Features?.Count ?? 0;
            if (template.FacesOnly)
            {
                return $"Regenerate faces ({featureCount} {(featureCount == 1 ? "facility" : "facilities")})";
            }
            return "Update to project " + template.Project.Name;
        }

        // Distinguishes the two edit-command kinds. Stored inside the
        // serialized payload.
        private bool readFacesOnly()
        {
            // A missing key or a failed read counts as false, so a payload without the flag is
            // replayed as the plain metadata update.
            return Serializer.TryDeSerializeObject<bool>(FacesOnlyKey, out bool facesOnly) && facesOnly;
        }

		/// <summary>
		/// Serializes the before/after project graphs for this command's undo/redo.
		/// <paramref name="facesOnly"/> distinguishes the two edit-command kinds:
		/// <c>true</c> is the regenerate-faces path, <c>false</c> is the plain
		/// metadata-update path.
		/// </summary>
		private void serializeRestorationDto(ProjectDetailsDto TemplateProjectGraph,
            List<FeatureDetails> TemplateFeatures,
            ProjectDetailsDto OriginalProjectGraph,
            List<FeatureDetails> OriginalFeatureGraphs,
            bool facesOnly)
        {
            // Writes five entries and then the schema version. VersionProjectEntities calls this
            // again, overwriting the same keys.
            Serializer.SerializeObject(facesOnly, FacesOnlyKey);
            Serializer.SerializeObject(TemplateProjectGraph, TemplateProjectKey);
            Serializer.SerializeObject(TemplateFeatures, TemplateFeaturesKey);
            Serializer.SerializeObject(OriginalProjectGraph, OriginalProjectKey);
            Serializer.SerializeObject(OriginalFeatureGraphs, OriginalFeaturesKey);
            CommandPayloadSchema.WriteSchemaVersion(Serializer);
        }

        /// <summary>
        /// Check order matters: a null TemplateData passes the first test and is then rejected by
        /// the second. A request with Edits null gets the reload message, while one with missing
        /// Project or supplied Features gets the generic invalid message.
        /// </summary>
        public async Task<CommandResult<ProjectDetailsDto>> Do(ProjectSegmentationUpate TemplateData)
        {
            // A request without edits comes from an outdated client.
            if (TemplateData != null && TemplateData.Edits == null)
            {
                throw new TorridorValidationException("Torridor was updated. Reload the page and try again.");
            }

            // Features from the client must be null or empty, because the feature list is built
            // only from the merge below. For example, 2 supplied features are rejected, while a
            // null list makes the comparison false and passes.
            if (TemplateData?.Project == null || TemplateData.Features?.Count > 0)
            {
                throw new TorridorValidationException(InvalidRequestMessage);
            }

            Guid projectId = TemplateData.Project.Id;

            using (ITorridorDataTransaction transaction = Repository.BeginTransaction("do-update-project-details"))
            {
                try
                {
                    List<Torridor.Business.DTO.Features.FeatureDetails> originalFeatureGraphs;
                    // With no edits, both the original and the template feature lists are empty,
                    // so the payload records no feature changes and undo or redo touches only
                    // metadata.
                    if (TemplateData.Edits.Count == 0)
                    {
                        // Metadata-only save: lock the project's features
                        // without merging any.
                        await Repository.LockProjectFeatures(projectId, true);
                        originalFeatureGraphs = new List<FeatureDetails>();
                        TemplateData.Features = new List<FeatureDetails>();
                    }
                    else
                    {
                        // With edits, the gate locks the features, reads their current state and
                        // merges the edits using the supplied resolutions at FacesOnly scope.
                        // Originals becomes the undo snapshot. Merged replaces the request's
                        // features and serves as both the update input and the redo snapshot.
                        GateResult gate = await WriteGate.LockReadMerge(
                            projectId, TemplateData.Edits, MergeScope.FacesOnly,
                            TemplateData.Resolutions, false);
                        originalFeatureGraphs = gate.Originals;
                        TemplateData.Features = gate.Merged;
                    }

                    // Get an copy of the original project and features before the update
                    ProjectDetailsDto originalProjectGraph = await ProjectsBo.Details(projectId);

                    // The last argument is false here and true in updateInTransaction.
                    ProjectDetailsDto theResult = await ProjectsBo.UpdateWithSegmentation(
                        TemplateData,
                        ProjectMetadataUpdate.Apply, null, false);

                    // Save restoration state before cleared
                    serializeRestorationDto(TemplateData.Project, TemplateData.Features,
                        originalProjectGraph, originalFeatureGraphs, TemplateData.FacesOnly);

                    // CommandType is the interface, whose assembly-qualified name is what
                    // CommandService later resolves through the container. serializationData is
                    // read only after serializeRestorationDto has written the payload.
                    CommandResult<ProjectDetailsDto> cmdResult = new CommandResult<ProjectDetailsDto>
                    {
                        Result = theResult,
                        CommandType = typeof(IUpdateProjectDetailsCommand),
                        serializationData = Serializer.SerializationData,
                        CommandDescription = getCommandResultDescription(TemplateData),
                        TargetProjectId = projectId
                    };

                    // The commit comes only after the update, the payload and the result are all
                    // built. Any exception in the try block rolls back and rethrows, so no
                    // half-applied edit remains.
                    await transaction.CommitAsync();

                    return cmdResult;
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
			}
			
        }

        /// <summary>
        /// Undo applies the original graphs in Restore mode and passes the template project as
        /// metadataBaseline. Redo mirrors this, applying the template graphs in Apply mode with the
        /// original project as baseline.
        /// </summary>
        public async Task Undo()
        {
            ProjectDetailsDto originalProject = CommandPayloadSchema.ReadProject(Serializer, OriginalProjectKey);
            List<FeatureDetails> originalFeatures = CommandPayloadSchema.ReadFeatures(Serializer, OriginalFeaturesKey);

			ProjectSegmentationUpate geometryModel = new ProjectSegmentationUpate
			{
				Features = originalFeatures,
				Project = originalProject,
                FacesOnly = readFacesOnly()
			};

            ProjectDetailsDto templateSnapshot =
                CommandPayloadSchema.ReadProject(Serializer, TemplateProjectKey);
            // Like Redo, this relies on the payload having been loaded into Serializer first, as
            // CommandService does before calling it.
            await updateInTransaction("undo-update-project-details", geometryModel,
                ProjectMetadataUpdate.Restore, templateSnapshot);
        }

        public async Task Redo()
        {
            ProjectDetailsDto templateProject = CommandPayloadSchema.ReadProject(Serializer, TemplateProjectKey);
            List<FeatureDetails> templateFeatures = CommandPayloadSchema.ReadFeatures(Serializer, TemplateFeaturesKey);

            ProjectSegmentationUpate templateModel = new ProjectSegmentationUpate
            {
                Features = templateFeatures,
                Project = templateProject,
                FacesOnly = readFacesOnly()
            };

            ProjectDetailsDto templateSnapshot  =
                CommandPayloadSchema.ReadProject(Serializer, OriginalProjectKey);
            await updateInTransaction("redo-update-project-details", templateModel,
                ProjectMetadataUpdate.Apply, templateSnapshot);
        }

		/// <summary>
		/// Shared body for Undo and Redo. The transaction name labels the operation. On any failure
		/// the transaction is rolled back and the exception rethrown.
		/// </summary>
		private async Task updateInTransaction(string name,
			ProjectSegmentationUpate model,
			ProjectMetadataUpdate metadata,
			ProjectDetailsDto metadataBaseline)
		{
			using (ITorridorDataTransaction transaction = Repository.BeginTransaction(name))
			{
                try
                {
                    // Undo/redo is a write too, so lock the project's features first.
                    await Repository.LockProjectFeatures(model.Project.Id, true);

                    await ProjectsBo.UpdateWithSegmentation(
                        model,
                        metadata,
                        metadataBaseline,
                        true);

                    await transaction.CommitAsync();
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
			}

        }

		/// <summary>
		/// Used by DoCommandStack before Redo. The original graphs are versioned as well as the
		/// template graphs, so undo on the copied history works against the new project too. The
		/// FacesOnly flag is read back and written again unchanged. The returned string is the same
		/// rewritten payload left in Serializer.
		/// </summary>
		public string VersionProjectEntities( Guid ProjectId, VersionableSet versionDictionary)
        {
            ProjectDetailsDto OriginalProjectDetails = CommandPayloadSchema.ReadProject(Serializer, OriginalProjectKey);
            List<FeatureDetails> OriginalFeaturesDetails = CommandPayloadSchema.ReadFeatures(Serializer, OriginalFeaturesKey);
            ProjectDetailsDto TemplateProjectDetails = CommandPayloadSchema.ReadProject(Serializer, TemplateProjectKey);
            List<FeatureDetails> TemplateFeaturesDetails = CommandPayloadSchema.ReadFeatures(Serializer, TemplateFeaturesKey);
			
			OriginalFeaturesDetails.ForEach(template => template.VersionFeatureDetails(versionDictionary)); 
			TemplateFeaturesDetails.ForEach(template => template.VersionFeatureDetails(versionDictionary));

			OriginalProjectDetails.VersionProjectDetails(versionDictionary);
			TemplateProjectDetails.VersionProjectDetails(versionDictionary);

            serializeRestorationDto(TemplateProjectDetails, TemplateFeaturesDetails,
                OriginalProjectDetails, OriginalFeaturesDetails, readFacesOnly());

            return Serializer.SerializationData;
		}
    }
}
