/*
 * Carries one versioned to-do item, optionally tied to a feature, with a free-text status and a
 * completion flag and time.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Torridor.Business.DTO.Projects
{
    public class TodoItemInfo : VersionableInfo
    {
        public Guid? FeatureId { get; set; }
        public string? FeatureName { get; set; }
        public string? Note { get; set; }
        public string? CorrectiveAction { get; set; }
        /// <summary>
        /// Status and Completed are independent fields; nothing here keeps them consistent.
        /// </summary>
        public string? Status { get; set; }
        public bool Completed { get; set; }
        public DateTime CreatedTimestamp { get; set; }
        public DateTime? CompletedTimestamp { get; set; }
    }
}
