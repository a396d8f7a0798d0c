using System;
using Renmera.Office.DataTransferObjects;

namespace PelraLin
{
    #region Enum

    /// <summary>
    /// This enum is used to determine which API to call with in HI 
    /// </summary>
    public enum SearchType
    {
        IdentifierSearch = 0,
        DemographicSearch = 1
    }

    /// <summary>
    /// Both status enums start at 1, so a zero or default value matches no named member.
    /// </summary>
    public enum IHIRecordStatus
    {
        Verified = 1,
        Unverified,
        Provisional
    }

    public enum IHINumberStatus
    {
        Active = 1,
        Deceased,
        Retired,
        Expired,
        Resolved
    }

    #endregion
}
