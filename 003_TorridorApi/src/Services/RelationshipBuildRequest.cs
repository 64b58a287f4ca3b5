/*
 * Immutable record holding the project, build-run and user IDs for a relationship build;
 * Deconstruct lets callers unpack it into three variables in that order.
 */
using System;

namespace Torridor.Api.Services
{
    public sealed record RelationshipBuildRequest
    {
        /// <summary>
        /// Parameter names match the properties, so each value is assigned through this. to the
        /// property.
        /// </summary>
        public RelationshipBuildRequest(Guid ProjectId, Guid BuildRunId, string UserId)
        {
            this.ProjectId = ProjectId;
            this.BuildRunId = BuildRunId;
            this.UserId = UserId;
        }

        public Guid ProjectId { get; init; }
        public Guid BuildRunId { get; init; }
        public string UserId { get; init; }

        public void Deconstruct(out Guid ProjectId, out Guid BuildRunId, out string UserId)
        {
            ProjectId = this.ProjectId;
            BuildRunId = this.BuildRunId;
            UserId = this.UserId;
        }
    }
}
