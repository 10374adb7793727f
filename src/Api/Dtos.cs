using System;
using System.Collections.Generic;

namespace Lintel.Plugin.Api
{
    // Wire shapes of the library API (JSON camelCase), holding only what the publishers and
    // the enrich loop read or set.

    /// <summary>Declares a version before its files go up; the server answers duplicate or upload URLs.</summary>
    internal class PublishIntentRequest
    {
        public string Kind { get; set; }
        public string Name { get; set; }
        public int RevitVersion { get; set; }
        public string ContentHash { get; set; }
        public long ContentSize { get; set; }
        public string Category { get; set; }
        public string[] Tags { get; set; }
        public string ExtractedText { get; set; }
        public string LayoutJson { get; set; }
        /// <summary>
        /// Null values are written as JSON null, since the serializer options do not ignore nulls.
        /// </summary>
        public Guid? ParentItemId { get; set; }
        public Guid? LibraryId { get; set; }
        public string ContentFingerprint { get; set; }
        public bool ReusePreviousMetadata { get; set; }
        public bool Suggested { get; set; }
        public ParameterRowDto[] Parameters { get; set; }
        public string Host { get; set; }
        public string[] TypeThumbNames { get; set; }
        public string[] HealthFlags { get; set; }
    }

    internal class PublishIntentResult
    {
        /// <summary>
        /// Properties the reply omits keep their defaults: Guid.Empty, 0, false or null, including
        /// Uploads.
        /// </summary>
        public Guid ItemId { get; set; }
        public Guid VersionId { get; set; }
        public int VersionNumber { get; set; }
        public bool Duplicate { get; set; }
        public bool NoChanges { get; set; }
        public string ExistingName { get; set; }
        public bool ExistingItem { get; set; }
        public bool StatusReset { get; set; }
        public UploadUrls Uploads { get; set; }
    }

    /// <summary>Where to PUT each file of a new version; TypeThumbs is keyed by type name.</summary>
    internal class UploadUrls
    {
        public string Content { get; set; }
        public string Thumbnail { get; set; }
        public Dictionary<string, string> TypeThumbs { get; set; }
    }

    /// <summary>One family parameter's value in one type.</summary>
    internal class ParameterRowDto
    {
        /// <summary>
        /// One row per parameter per type, so a parameter's Name repeats across types.
        /// </summary>
        public string TypeName { get; set; }
        public string Group { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string Classification { get; set; }
        public bool IsInstance { get; set; }
    }

    internal class EnrichmentList
    {
        /// <summary>
        /// Null when the reply has no items key; callers then see null, not an empty list.
        /// </summary>
        public List<EnrichmentCandidate> Items { get; set; }
    }

    internal class EnrichmentCandidate
    {
        public Guid ItemId { get; set; }
        public Guid VersionId { get; set; }
        public string Name { get; set; }
    }

    internal class DownloadInfo
    {
        public string Kind { get; set; }
        public string Url { get; set; }
    }
}
