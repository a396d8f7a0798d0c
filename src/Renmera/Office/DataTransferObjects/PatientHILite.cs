using System;

namespace Renmera.Office.DataTransferObjects
{
    /// <summary>
    /// The HI details of one patient as the IHI batches read and report them.
    /// </summary>
    public class PatientHILite
    {
        public int PatientID { get; set; }
        public string GivenName { get; set; }
        public string FamilyName { get; set; }
        /// <summary>The practice's sex code: M, F or N.</summary>
        public string Gender { get; set; }
        public DateTime DateOfBirth { get; set; }
        /// <summary>Medicare card number, with the IRN as an 11th digit when known.</summary>
        public string MedicareNumber { get; set; }
        public string VeteranAffairsNumber { get; set; }
        /// <summary>The IHI, 16 digits without the namespace.</summary>
        public string EHealthID { get; set; }
        /// <summary>As DataHelper.GetIHIRecordStatus numbers it.</summary>
        public int? EHealthIDRecordStatus { get; set; }
        /// <summary>As DataHelper.GetIHINumberStatus numbers it.</summary>
        public int? EHealthIDNumberStatus { get; set; }
    }
}
