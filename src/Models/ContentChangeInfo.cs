/*
 * Carries change details for one piece of content: a pptx flag, optional saved and current counts,
 * optional added and removed file lists, and a display name.
 */
using System.Collections.Generic;

namespace DralaFen.App.Models {
    public class ContentChangeInfo {
        public bool IsPptx { get; init; }
        public int? SavedCount { get; init; }
        public int? CurrentCount { get; init; }
        public List<string>? AddedFiles { get; init; }
        public List<string>? RemovedFiles { get; init; }
        public string DisplayName { get; init; } = "";
    }
}
