namespace Renmera.Office.DataTransferObjects
{
    /// <summary>
    /// Why a patient of the populate batch is in its exception report.
    /// </summary>
    public enum BatchSearchExceptionReportExceptionType
    {
        Default,
        KeyNotMatch,
        KeyNotUnique,
        DuplicatedIHI,
        ReplicaIHI,
        IHINumberStatus,
        IHIRecordStatus
    }

    /// <summary>
    /// Why a patient of the verify batch is in its exception report.
    /// </summary>
    public enum BatchVerifyExceptionReportExceptionType
    {
        Error,
        ItemHasNoIhi,
        IhiChange
    }

    /// <summary>
    /// Which batch wrote an update report row.
    /// </summary>
    public enum HIUpdateBatchType
    {
        BatchPopulate = 0,
        BatchSearch = 1
    }

    /// <summary>
    /// The HI Service reference data lists the practice keeps.
    /// </summary>
    public enum ReferenceDataListType
    {
        ProviderTypeCode,
        ProviderSpecialty,
        ProviderSpecialisation,
        OrganisationTypeCode,
        OrganisationService,
        OrganisationServiceUnit,
        Token,
        OperatingSystem
    }

    /// <summary>
    /// One code of a reference data list.
    /// </summary>
    public class ReferenceElement
    {
        public string Code { get; set; }
        public string Description { get; set; }

        public ReferenceElement(string code, string description)
        {
            Code = code;
            Description = description;
        }
    }
}
