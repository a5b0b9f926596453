using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace EvraRio
{
    #region Messages.

    [DataContract]
    class GetTokenResponseDto
    {
        /// <summary>
        /// Nullable so a failed login, which carries "error" instead of a token, deserializes
        /// without a value rather than an all-default Guid.
        /// </summary>
        [DataMember(Name = "access_token")]
        public Guid? AccessToken { get; set; }

        [DataMember(Name = "expires_in")]
        public double ExpiresIn { get; set; }

        [DataMember(Name = "email")]
        public string Email { get; set; }

        [DataMember(Name = "error")]
        public string Error { get; set; }
    }

    [DataContract]
    class PostDataConfigurationSetAsFileRequestDto
    {
        [DataMember]
        public ApiInfoDto ApiInfo { get; set; }

        [DataMember]
        public FileDataDto Request { get; set; }
    }

    [DataContract]
    class PostCustomizationSetAsFileRequestDto
    {
        [DataMember]
        public ApiInfoDto ApiInfo { get; set; }

        [DataMember]
        public FileDataDto Request { get; set; }
    }

    [DataContract]
    class GetCustomizationSetAsFileRequestDto
    {
        [DataMember]
        public ApiInfoDto ApiInfo { get; set; }

        /// <summary>
        /// Sent as the plain hyphenated GUID, e.g. 00000000-0000-0000-0000-000000000000 layout with
        /// format "D"; an unset id goes out as an empty string.
        /// </summary>
        [DataMember]
        public string Request { get => CustomizationSetId.HasValue ? CustomizationSetId.Value.ToString("D") : ""; }

        // Not actually serialized/sent by the [API] client to server!.
        public Guid? CustomizationSetId { get; set; }

    }

    [DataContract]
    class ApiInfoDto
    {
        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public Guid Token { get; set; }
    }

    [DataContract]
    class FileDataDto
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Base64Content { get; set; }

        /// <summary>
        /// Not a data member; it converts on every access. Reading it when Base64Content is null or
        /// malformed throws, and assigning null throws in ToBase64String.
        /// </summary>
        public byte[] Content { get => Convert.FromBase64String(Base64Content); set => Base64Content = Convert.ToBase64String(value); }
    }

    #endregion

    #region SqlQuery.

    [DataContract]
    class QueryResponseDto
    {
        /// <summary>
        /// Each record maps column names to string values; this may be null when IsSuccess is
        /// false.
        /// </summary>
        [DataMember]
        public Dictionary<string, string>[] Records { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public bool IsSuccess { get; set; }
    }

    /// <summary>
    /// Lower-case member names match the wire format of the query request; renaming them changes
    /// the JSON keys.
    /// </summary>
    [DataContract]
    class QueryRequestRequestEntityDto
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "alias")]
        public string Alias { get; set; }
    }

    [DataContract]
    class QueryRequestRequestWhereConditionDto
    {
        [DataMember(Name = "first")]
        public string First;

        [DataMember(Name = "type")]
        public string Type;

        [DataMember(Name = "second")]
        public string Second;
    }

    [DataContract]
    class QueryRequestRequestWhereDto
    {
        [DataMember(Name = "type")]
        public string Type;

        /// <summary>
        /// Pairs with Type, which says how the listed conditions are combined.
        /// </summary>
        [DataMember(Name = "conditionlist")]
        public List<QueryRequestRequestWhereConditionDto> ConditionList;
    }

    [DataContract]
    class QueryRequestRequestDto
    {
        [DataMember(Name = "entity")]
        public QueryRequestRequestEntityDto Entity;

        [DataMember(Name = "where")]
        public QueryRequestRequestWhereDto Where;
    }

    [DataContract]
    class QueryRequestDto
    {
        // This property gets sent to server as is.
        [DataMember]
        public ApiInfoDto ApiInfo;

        // This property gets sent to server as is.
        [DataMember]
        public QueryRequestRequestDto Request;
    }

    #endregion
}
