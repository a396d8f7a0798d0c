/*
 * Maps each REST outcome to an attribute carrying the numeric result code and message sent to
 * clients, so the enum value and the wire code differ.
 */
namespace PelraLin
{
    public enum RenmeraRestResponseCodes
    {
        /// <summary>
        /// Success has result code 0 and an empty message.
        /// </summary>
        [ResponseCode(ResultCode = 0, ErrorMessage = "")]
        Success = 0,

        [ResponseCode(ResultCode = -1, ErrorMessage = "General Error")]
        GeneralError = 1,

        [ResponseCode(ResultCode = -2, ErrorMessage = "Mandatory Parameters missing.")]
        MandatoryParameterMissing = 2,

        [ResponseCode(ResultCode = -3, ErrorMessage = "Invalid Session ID")]
        InvalidSessionId = 3,

        [ResponseCode(ResultCode = -4, ErrorMessage = "More than 1000 appointments returned, refine criteria")]
        AppointmentsRefineCriteria = 4,

        [ResponseCode(ResultCode = -5, ErrorMessage = "Status of the record already 'InProgress' or not currently available")]
        ReservationRecordInProgress = 5,

        [ResponseCode(ResultCode = -6, ErrorMessage = "Appointment not reserved or booked")]
        BookingNotReserved = 6,

        [ResponseCode(ResultCode = -7, ErrorMessage = "Authentication Failure")]
        AuthenticationFailure = 7,

        [ResponseCode(ResultCode = -8, ErrorMessage = "Recall not updated")]
        RecallNotUpdated = 8,

        [ResponseCode(ResultCode = -9, ErrorMessage = "Doctor code should not be more than four symbols")]
        WrongDoctorCode = 9,

        /// <summary>
        /// From here the result code is no longer the negated enum value: ParameterWrongFormat is
        /// 10 but reports -11, so -10 is never used. The {0} placeholder expects the offending
        /// parameter name to be formatted in.
        /// </summary>
        [ResponseCode(ResultCode = -11, ErrorMessage = "Parameter {0} has wrong format.")]
        ParameterWrongFormat = 10,

        /// <summary>
        /// This code and those after it keep the offset of one, so DoctorNotFound (11) reports -12.
        /// </summary>
        [ResponseCode(ResultCode = -12, ErrorMessage = "Treating doctor not found")]
        DoctorNotFound = 11,

        [ResponseCode(ResultCode = -13, ErrorMessage = "Appointment not found")]
        AppointmentNotFound = 12,

        [ResponseCode(ResultCode = -14, ErrorMessage = "Patient Details not Updated")]
        PatientDetailsNotUpdated = 13,

        [ResponseCode(ResultCode = -15, ErrorMessage = "Patient Already Attended")]
        PatientAlreadyAttended = 14,
    }
}
