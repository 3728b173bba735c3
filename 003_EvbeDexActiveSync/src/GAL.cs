/*
 * Plain data types for a search request and its answer. A SearchStore carries the query, options,
 * status, total and range, and collects SearchResult entries, each with an id, a parent id, a
 * class and property data. SearchQuery points to further queries through its And and Or fields, so
 * one query can form a tree. FetchStatus lists numeric result codes.
 */
using System;
using System.Collections.Generic;
using System.Web;
using EvbeDex.Common;

namespace EvbeDex.ActiveSync
{
    public class SearchStore
    {
        public List<SearchResult> Results = new List<SearchResult>();
        public SearchStatus Status;
        public int Total;
        public string Range;
        public SearchStoreType Type;
        public SearchQuery Query;
        public SearchOptions Options;
    }

    public class SearchResult
    {
        public string LongId;
        public string ParentId;
        public string Class;
        public SyncApplicationData Properties;
    }

    public class SearchQuery
    {
        public string Text;
        public List<string> CollectionIds = new List<string>();
        
        public SearchQuery And;
        public SearchQuery Or;
        public DateTime LessThan;
        public DateTime GreaterThan;
        public String EqualTo;
        public String Class;
        public String FreeText;
    }

    public class SearchOptions
    {
        public bool RebuildResults;
        public bool DeepTraversal;
        public string Range;
        public MIMESupport MIMESupport;
        /// <summary>
        /// Keyed by BodyType, so the options hold at most one preference for each body format.
        /// </summary>
        public Dictionary<BodyType, BodyPreference> BodyPreferences = new Dictionary<BodyType, BodyPreference>();
    }

    /// <summary>
    /// Values are explicit and not contiguous (1 to 3, then 13 to 16), so casts to and from int
    /// keep these exact numbers.
    /// </summary>
    public enum FetchStatus
    {
        Success                 = 1,
        ProtocolError           = 2,
        ServerError             = 3,
        InvalidBodyPref         = 13,
        ConversionFailed        = 14,
        AttachmentIdInvalid     = 15,
        PartialSuccess          = 16,
    }
}
