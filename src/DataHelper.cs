using System;
using System.Text.RegularExpressions;
using Renmera.Common;

namespace PelraLin
{
    public class DataHelper
    {
        /// <summary>
        /// Maps the practice system's sex code to the HI code. "N" becomes "I" and any other value,
        /// including null, falls through to "N".
        /// </summary>
        public static string RenmeraSexTypeToHISexType(string gender)
        {
            switch (gender)
            {
                case "M":
                    return "M";
                case "F":
                    return "F";
                case "N":
                    return "I";
            }
            return "N";
        }

        /// <summary>
        /// Reverses RenmeraSexTypeToHISexType for the three known codes. Anything else, including
        /// the HI "N" and null, maps to an empty string, so a round trip of an unknown sex does not
        /// return "N".
        /// </summary>
        public static string HISexTypeToRenmeraSexType(string gender)
        {
            switch (gender)
            {
                case "M":
                    return "M";
                case "F":
                    return "F";
                case "I":
                    return "N";
            }
            return "";
        }

        /// <summary>
        /// Returns a valid HI Transaction Id
        /// </summary>
        /// <param name="transactionId">Text containing a Guid</param>
        /// <returns></returns>
        public static string GetHITransactionID(string transactionId)
        {
            #region Check if we have a valid transactionId
            //just return a new Guid if no transactionId is passed
            if (transactionId == null || transactionId.Trim() == "")
            {
                // Upper case keeps this form the same as the one built from a passed-in id.
                return Guid.NewGuid().ToString().ToUpper();
            }

            // Takes the first GUID-shaped run anywhere in the text, so surrounding text such as a
            // "urn:uuid:" prefix is dropped. Text with no such run gets a new Guid as well.
            MatchCollection m = Regex.Matches(transactionId, @"[a-fA-F0-9]{8}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{12}");
            if (m.Count == 0)
            {
                return Guid.NewGuid().ToString().ToUpper();
            }
            string id = m[0].Groups[0].Value;
            // Parsing and re-formatting puts the id in the "D" form, upper case, so for example
            // "abcdef01-..." comes out as "ABCDEF01-...".
            return new Guid(id).ToString().ToUpper();

            #endregion
        }

        #region Returns the ID after the namespace prefix, or an empty string if the prefix is not found

        /// <summary>
        /// Strips the IHI namespace prefix. Null or empty input gives "", and a value without the
        /// prefix is logged and also gives "".
        /// </summary>
        public static string GetIHINumber(string IHI)
        {
            string id = "";
            IHI = IHI ?? "";
            try
            {
                if (IHI.Length > 0)
                {
                    if(IHI.StartsWith("http://ns.electronichealth.net.au/id/hi/ihi/1.0/", StringComparison.CurrentCultureIgnoreCase))
                    {
                        id = IHI.Substring("http://ns.electronichealth.net.au/id/hi/ihi/1.0/".Length);
                    }
                    else
                    {
                        ZedLog.Log(LogCategory.ERROR, "Error: Can not find [http://ns.electronichealth.net.au/id/hi/ihi/1.0/] in " + IHI);
                    }
                }
            }
            catch(Exception ex)
            {
                ZedLog.Log(LogCategory.ERROR, "Error: " + ex.Message + " parsing [http://ns.electronichealth.net.au/id/hi/ihi/1.0/] in " + IHI);
            }
            return id;
        }

        /// <summary>
        /// Same as GetIHINumber for the HPIO namespace.
        /// </summary>
        public static string GetHPIONumber(string HPIO)
        {
            string id = "";
            HPIO = HPIO ?? "";
            try
            {
                if (HPIO.Length > 0)
                {
                    if (HPIO.StartsWith("http://ns.electronichealth.net.au/id/hi/hpio/1.0/", StringComparison.CurrentCultureIgnoreCase))
                    {
                        id = HPIO.Substring("http://ns.electronichealth.net.au/id/hi/hpio/1.0/".Length);
                    }
                    else
                    {
                        ZedLog.Log(LogCategory.ERROR, "Error: Can not find [http://ns.electronichealth.net.au/id/hi/hpio/1.0/] in " + HPIO);
                    }
                }
            }
            catch (Exception ex)
            {
                ZedLog.Log(LogCategory.ERROR, "Error: " + ex.Message + " parsing [http://ns.electronichealth.net.au/id/hi/hpio/1.0/] in " + HPIO);
            }
            return id;
        }

        /// <summary>
        /// Same as GetIHINumber for the HPII namespace.
        /// </summary>
        public static string GetHPIINumber(string HPII)
        {
            string id = "";
            HPII = HPII ?? "";
            try
            {
                if (HPII.Length > 0)
                {
                    if (HPII.StartsWith("http://ns.electronichealth.net.au/id/hi/hpii/1.0/", StringComparison.CurrentCultureIgnoreCase))
                    {
                        id = HPII.Substring("http://ns.electronichealth.net.au/id/hi/hpii/1.0/".Length);
                    }
                    else
                    {
                        ZedLog.Log(LogCategory.ERROR, "Error: Can not find [http://ns.electronichealth.net.au/id/hi/hpii/1.0/] in " + HPII);
                    }
                }
            }
            catch (Exception ex)
            {
                ZedLog.Log(LogCategory.ERROR, "Error: " + ex.Message + " parsing [http://ns.electronichealth.net.au/id/hi/hpii/1.0/] in " + HPII);
            }
            return id;
        }

        #endregion

        #region Data Conversion routines
        /// <summary>
        /// Validate a Medicare number to the check bit.
        /// </summary>
        /// <param name="medicareNumber"></param>
        /// <returns></returns>
        public static bool ValidMedicareNumber(string medicareNumber)
        {
            // The number starts valid and each check below can only clear it. Any exception, such
            // as a null argument, also returns false.
            bool retVal = true;
            try
            {
                // Spaces are dropped so grouped input such as "2123 45670 1" is checked as digits.
                string medicare = medicareNumber.Replace(" ", "");
                for (int i = 0; i < medicare.Length && retVal != false; i++)
                {
                    if (medicare[i] < '0' || medicare[i] > '9')
                    {
                        retVal = false;
                    }
                }

                // Only 10- or 11-digit numbers reach the weighted check. The weights 1,3,7,9
                // repeat over the first eight digits and the sum mod 10 must equal the ninth
                // digit.
                if (retVal == true && medicare.Length >= 10 && medicare.Length <= 11)
                {
                    // The appended space is harmless because Convert.ToInt32 trims it. Converting
                    // the bare char would give its character code, not the digit.
                    int total = Convert.ToInt32(medicare[0] + " ");
                    total += Convert.ToInt32(medicare[1] + " ") * 3;
                    total += Convert.ToInt32(medicare[2] + " ") * 7;
                    total += Convert.ToInt32(medicare[3] + " ") * 9;
                    total += Convert.ToInt32(medicare[4] + " ");
                    total += Convert.ToInt32(medicare[5] + " ") * 3;
                    total += Convert.ToInt32(medicare[6] + " ") * 7;
                    total += Convert.ToInt32(medicare[7] + " ") * 9;
                    // Worked example: for "2123456701" the weighted sum is
                    // 2+3+14+27+4+15+42+63=170, and 170 % 10 = 0 matches the ninth digit 0.
                    total %= 10;

                    retVal = (total == Convert.ToInt32(medicare[8] + " "));
                }
                else
                {
                    retVal = false;
                }

                // An 11th digit is the individual reference number and must be 1 to 9. The 10th
                // digit is never checked.
                if (retVal == true && medicare.Length == 11)
                {
                    retVal = medicare[10] >= '1' && medicare[10] <= '9';
                }
            }
            catch
            {
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Validate that all chars are printable ASCII characters for the HI Service.
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static bool ValidHIServiceString(string str)
        {
            bool retVal = true;

            // Allows only space (0x20) to tilde (0x7E). An empty string is valid, and null throws.
            for (int i = 0; i < str.Length && retVal != false; i++)
            {
                if (str[i] < ' ' || str[i] > '~')
                {
                    retVal = false;
                }
            }
            return retVal;
        }


        /// <summary>
        /// Convert the Ihi Record Status from a string to an int value
        /// </summary>
        /// <param name="recordStatus">Ihi Record Status</param>
        /// <returns></returns>
        public static int GetIHIRecordStatus(string recordStatus)
        {
            // Unknown values map to 0. The ?? never applies because ToUpper on null throws before
            // it.
            int iRecordStatus = 0;

            string status = recordStatus.ToUpper() ?? "";
            switch (status)
            {
                case "VERIFIED":
                    iRecordStatus = (int)IHIRecordStatus.Verified;
                    break;
                case "UNVERIFIED":
                    iRecordStatus = (int)IHIRecordStatus.Unverified;
                    break;
                case "PROVISIONAL":
                    iRecordStatus = (int)IHIRecordStatus.Provisional;
                    break;
            }
            return iRecordStatus;
        }

        /// <summary>
        /// Convert the Ihi Number Status from a string to an int value
        /// </summary>
        /// <param name="numberStatus">Ihi Number Status</param>
        /// <returns></returns>
        public static int GetIHINumberStatus(string numberStatus)
        {
            // Unknown values map to 0. As in GetIHIRecordStatus, a null argument throws before the
            // ?? applies.
            int iNumberStatus = 0;

            string status = numberStatus.ToUpper() ?? "";
            switch (status)
            {
                case "ACTIVE":
                    iNumberStatus = (int)IHINumberStatus.Active;
                    break;
                case "DECEASED":
                    iNumberStatus = (int)IHINumberStatus.Deceased;
                    break;
                case "RETIRED":
                    iNumberStatus = (int)IHINumberStatus.Retired;
                    break;
                case "EXPIRED":
                    iNumberStatus = (int)IHINumberStatus.Expired;
                    break;
                case "RESOLVED":
                    iNumberStatus = (int)IHINumberStatus.Resolved;
                    break;
            }
            return iNumberStatus;
        }
        #endregion

        #region IHI Validation

        //public function passed to outside to validate the number
        public static bool ValidIHI(string ihi)
        {
            //validate null and length
            return  !string.IsNullOrEmpty(ihi) && ihi.Length == 16 && IsValidIHIusingLuhn(ihi);
        }

        //function to get the number itself if it ends in zero, otherwise the next number that ends in zero
        private static int GetNextNumberEndingWithZero(int n)
        {
            // Example: 47 gives 50 and 50 stays 50. Used to find the Luhn check digit.
            int num = n;
            if (n % 10 != 0)
            {
                num = num + (10 - (n % 10));
            }
            return num;
        }

        //stuff that does the luhn check
        private static bool IsValidIHIusingLuhn(string anIHI)
        {
            // Only the first 15 digits are summed. Digit 16 is the check digit, and ValidIHI has
            // already ensured a length of 16.
            int[] chars = new int[15];
            int[] doubledChars = new int[15];
            int totalSum = 0, nextNumberEndingInZero, lastNumConverted;
            bool retVal = false;
            try
            {
                //work out which places are doubled up and seperate out the single digit from double digit results and add them back up
                for (int i = 1; i <= 15; i++)
                {
                    // A non-digit character makes Convert throw, which the catch turns into false.
                    chars[i - 1] = Convert.ToInt32(anIHI[i - 1].ToString());
                    // Odd 1-based positions (1,3,...,15) are doubled. With 15 payload digits,
                    // these are the ones counted from the right next to the check digit, as Luhn
                    // requires.
                    if (i % 2 == 1)
                    {
                        doubledChars[i - 1] = chars[i - 1] * 2;
                        if (doubledChars[i - 1] >= 10)
                        {
                            //the +1 is there because when we want to split something with a two digit solution, such as 14, we want to add the 4 and then remember the 1 we will add back on
                            totalSum = totalSum + 1 + (doubledChars[i - 1] - 10);
                        }
                        else
                        {
                            totalSum = totalSum + doubledChars[i - 1];
                        }
                    }
                    else
                    {
                        doubledChars[i - 1] = chars[i - 1];
                        totalSum = totalSum + doubledChars[i - 1];
                    }
                }
                //convert the final number we need to check against
                lastNumConverted = Convert.ToInt32(anIHI[15].ToString());
                //check if it is all good and the last number was a zero
                if (totalSum % 10 == 0 && lastNumConverted == 0)
                {
                    // This branch is also covered by the else, since a sum ending in 0 gives a
                    // difference of 0. It just makes the zero-check-digit case explicit.
                    retVal = true;
                }else{
                    //find the next number were we are then we can do the math to find out if it is the correct number
                    nextNumberEndingInZero = GetNextNumberEndingWithZero(totalSum);
                    //check if it was the correct number
                    retVal = (nextNumberEndingInZero - totalSum == lastNumConverted);
                }

                
            }
            catch
            {
                retVal = false;
            }
            return retVal;

        }


        #endregion
    }
}
