/*
 * Calls each HI Service operation of OfficeHIWS with hand-built XML requests and checks both the
 * XML answer and the audit rows written to the test database. IhiRequest and Request build
 * requests carrying the database, user and branch that each call needs. Value reads one child of a
 * response, and Count queries the audit tables. Audit checks filter by a random patient ID or by
 * the response's HI_TRANSACTION_ID, so rows left by earlier runs are not counted.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Renmera.Office.Data;
using Xunit;

namespace PelraLin.Tests
{
    /// <summary>
    /// The HI Service operations as OfficeHIWS answers them, against the test database and the HI
    /// stand-in's sample directory (stubs/Nehta.VendorLibrary/HIDirectory.xml), which the sample
    /// HI settings name.
    /// </summary>
    public class HITests
    {
        /// <summary>
        /// Each test gets its own service object, since xUnit makes a new instance of the class per
        /// test.
        /// </summary>
        private readonly OfficeHIWS ws = new OfficeHIWS();

        public HITests()
        {
            TestEnv.Init();
        }

        /// <summary>A SearchIHI request for John Citizen of the directory with the extra key elements.</summary>
        private static string IhiRequest(string keys, string family = "Citizen", string given = "John", string sex = "M", string dob = "19700101", int patientId = 4242)
        {
            // Values are joined into the XML text unescaped, so they must not contain markup
            // characters. The birth date is in yyyyMMdd form. keys is inserted raw after it and
            // may hold any number of key elements, or none.
            return "<XML><DATABASE>" + TestEnv.Database + "</DATABASE><USER_ID>tester</USER_ID><BRANCH>MAIN</BRANCH><PATIENT_ID>" + patientId +
                "</PATIENT_ID><GIVEN_NAME>" + given + "</GIVEN_NAME><FAMILY_NAME>" + family + "</FAMILY_NAME><GENDER>" + sex +
                "</GENDER><DATE_OF_BIRTH>" + dob + "</DATE_OF_BIRTH>" + keys + "</XML>";
        }

        private static string Request(string body)
        {
            return "<XML><DATABASE>" + TestEnv.Database + "</DATABASE><USER_ID>tester</USER_ID><BRANCH>MAIN</BRANCH>" + body + "</XML>";
        }

        /// <summary>
        /// Reads one child of the response root; a missing element throws NullReferenceException
        /// and fails the test.
        /// </summary>
        private static string Value(string xml, string name)
        {
            return XElement.Parse(xml).Element(name).Value;
        }

        private static int Count(string sql, params object[] parameters)
        {
            return Convert.ToInt32(HI.Scalar(sql, parameters));
        }

        /// <summary>
        /// The second and third rows share the card digits 2950974202, one with an eleventh digit
        /// and one without, yet find different consumers. The names, sex and birth date decide
        /// which person on the card is found.
        /// </summary>
        [Theory]
        [InlineData("<IHI_NUMBER>8003608166690503</IHI_NUMBER>", "Citizen", "John", "M", "19700101", "8003608166690503")]
        [InlineData("<MEDICARE_NO>29509742021</MEDICARE_NO>", "Citizen", "John", "M", "19700101", "8003608166690503")]
        [InlineData("<MEDICARE_NO>2950974202</MEDICARE_NO>", "Citizen", "Jane", "F", "19720304", "8003608166690529")]
        [InlineData("<DVA_FILE_NUMBER>NX901667</DVA_FILE_NUMBER>", "Smith", "Mary", "F", "19480512", "8003608166690537")]
        public void SearchIHIFindsTheConsumerAndAuditsIt(string keys, string family, string given, string sex, string dob, string ihi)
        {
            // Random.Next excludes its upper bound, giving 100000 to 899999; a fresh ID keeps the
            // audit count from seeing rows of other runs.
            int patientId = new Random().Next(100000, 900000);
            string response = ws.SearchIHI(IhiRequest(keys, family, given, sex, dob, patientId));

            // A success answers an empty ERROR_CODE element rather than leaving it out.
            Assert.Equal("", Value(response, "ERROR_CODE"));
            Assert.Equal(ihi, Value(response, "IHI_NUMBER"));
            Assert.Equal("Verified", Value(response, "IHI_RECORD_STATUS"));
            Assert.Equal("ConsumerSearchIHI", Value(response, "HI_SERVICE_OPERATION"));
            // Exactly one trail row, joined to its response row, must carry the IHI on both sides
            // under the response's transaction ID.
            Assert.Equal(1, Count("select count(*) from HI_Audit_Trail t join HI_Audit_Trail_Response r on r.Audit_Trail_ID = t.Audit_Trail_ID " +
                "where t.Patient_ID = @P and t.Identifier = @IHI and r.Identifier = @IHI and t.Transaction_ID = @T",
                "P", patientId, "IHI", ihi, "T", Value(response, "HI_TRANSACTION_ID")));
        }

        [Fact]
        public void SearchKeysTakeIhiThenMedicareThenDva()
        {
            // Each request also carries a lower key naming another consumer (or an invalid one).
            Assert.Equal("8003608166690503", Value(ws.SearchIHI(IhiRequest("<IHI_NUMBER>8003608166690503</IHI_NUMBER><MEDICARE_NO>12345</MEDICARE_NO>")), "IHI_NUMBER"));
            Assert.Equal("8003608166690503", Value(ws.SearchIHI(IhiRequest("<MEDICARE_NO>29509742021</MEDICARE_NO><DVA_FILE_NUMBER>NX901667</DVA_FILE_NUMBER>")), "IHI_NUMBER"));
        }

        [Fact]
        public void MedicareSearchNotFoundWithIrnIsRetriedWithoutIt()
        {
            int patientId = new Random().Next(100000, 900000);
            // IRN 5 is not John's (1): the first search answers 01439, the retry without IRN finds him.
            string response = ws.SearchIHI(IhiRequest("<MEDICARE_CARD_NUMBER>2950974202</MEDICARE_CARD_NUMBER><MEDICARE_CARD_IRN>5</MEDICARE_CARD_IRN>", patientId: patientId));

            Assert.Equal("8003608166690503", Value(response, "IHI_NUMBER"));
            // One error row for the failed first search and two trail rows show the retry went out
            // as a separate, audited call.
            Assert.Equal(1, Count("select count(*) from HI_Audit_Error where Patient_ID = @P and Error_Code = '01439'", "P", patientId));
            Assert.Equal(2, Count("select count(*) from HI_Audit_Trail where Patient_ID = @P", "P", patientId));
        }

        /// <summary>
        /// Each row expects its code both in the answer and in the audit. The last row sends a
        /// valid IHI with a family name that does not match it.
        /// </summary>
        [Theory]
        [InlineData("<MEDICARE_NO>51234560013</MEDICARE_NO>", "Brown", "Lucy", "F", "20200701", "IHI0023")]
        [InlineData("<MEDICARE_NO>61234561011</MEDICARE_NO>", "Doe", "Sam", "M", "19900909", "IHI0022")]
        [InlineData("<IHI_NUMBER>8003608166690503</IHI_NUMBER>", "Nobody", "John", "M", "19700101", "01439")]
        public void UnverifiedProvisionalAndUnknownConsumersAreRefused(string keys, string family, string given, string sex, string dob, string code)
        {
            int patientId = new Random().Next(100000, 900000);
            string response = ws.SearchIHI(IhiRequest(keys, family, given, sex, dob, patientId));

            Assert.Equal(code, Value(response, "ERROR_CODE"));
            Assert.Equal(1, Count("select count(*) from HI_Audit_Error where Patient_ID = @P and Error_Code = @C", "P", patientId, "C", code));
        }

        [Theory]
        [InlineData("DATABASE", "<IHI_NUMBER>8003608166690503</IHI_NUMBER>", "IHI0009")]
        [InlineData("USER_ID", "<IHI_NUMBER>8003608166690503</IHI_NUMBER>", "IHI0008")]
        [InlineData("BRANCH", "<IHI_NUMBER>8003608166690503</IHI_NUMBER>", "IHI0013")]
        [InlineData("PATIENT_ID", "<IHI_NUMBER>8003608166690503</IHI_NUMBER>", "IHI0014")]
        [InlineData("FAMILY_NAME", "<IHI_NUMBER>8003608166690503</IHI_NUMBER>", "IHI0003")]
        [InlineData("DATE_OF_BIRTH", "<IHI_NUMBER>8003608166690503</IHI_NUMBER>", "IHI0006")]
        [InlineData("NONE", "<IHI_NUMBER>8003608166690504</IHI_NUMBER>", "IHI0024")]
        [InlineData("NONE", "<MEDICARE_NO>29509742121</MEDICARE_NO>", "IHI0016")]
        [InlineData("NONE", "", "IHI0007")]
        public void MissingOrInvalidFieldsAnswerTheirCodes(string missing, string keys, string code)
        {
            // Removes the named element before sending. NONE matches no element, so those rows
            // send a complete request whose keys carry the fault instead: an IHI one digit off the
            // sample, a card number one digit off, or no key at all.
            XElement request = XElement.Parse(IhiRequest(keys));
            request.Elements(missing).Remove();
            Assert.Equal(code, Value(ws.SearchIHI(request.ToString()), "ERROR_CODE"));
        }

        [Fact]
        public void SearchHPIIByIdentifierAnswersTheProviderXml()
        {
            // SEARCHTYPE 0 searches by HPII.
            string response = ws.SearchHPII(Request("<SEARCHTYPE>0</SEARCHTYPE><HPII>8003610000030300</HPII>"));

            Assert.Equal("", Value(response, "ERROR_CODE"));
            // Single throws unless the list holds exactly one provider.
            XElement provider = XElement.Parse(response).Element("PROVIDER_LIST").Elements("PROVIDER").Single();
            Assert.Equal("8003610000030300", provider.Element("HPII").Value);
            Assert.Equal("Emily", provider.Element("GIVEN_NAME").Value);
            Assert.Equal("Chen", provider.Element("FAMILY_NAME").Value);
            Assert.Equal("F", provider.Element("GENDER").Value);
            Assert.Equal("5 Pacific HWY", provider.Element("ADDRESS_LINE_1").Value);
            Assert.Equal("0400 000 004", provider.Element("MOBILE").Value);
            Assert.Equal("ECHO", provider.Element("PROVIDER_TYPE_LIST").Element("PROVIDER_TYPE").Element("PROVIDER_SPECIALISATION").Value);
            // The two linked organisations must come back in this order. Together with the
            // provider they make the three response identifiers counted below.
            Assert.Equal(new[] { "8003620000010103", "8003620000030309" },
                provider.Element("LINKED_ORGANISATION_LIST").Elements("ORGANISATION").Select(o => o.Element("HPIO").Value).ToArray());
            // The audit keeps the provider and its organisations as response identifiers.
            Assert.Equal(3, Count("select count(*) from HI_Audit_Trail_Response r join HI_Audit_Trail t on t.Audit_Trail_ID = r.Audit_Trail_ID " +
                "where t.Transaction_ID = @T", "T", Value(response, "HI_TRANSACTION_ID")));
        }

        [Fact]
        public void SearchHPIIByDemographicsFindsTheMatchingProviders()
        {
            // SEARCHTYPE 1 searches by demographics; family name and gender alone must match a
            // single provider.
            string response = ws.SearchHPII(Request("<SEARCHTYPE>1</SEARCHTYPE><FAMILY_NAME>Nguyen</FAMILY_NAME><GENDER>M</GENDER>"));

            Assert.Equal("8003610000020202", XElement.Parse(response).Element("PROVIDER_LIST").Elements("PROVIDER").Single().Element("HPII").Value);
            // This request carries no BRANCH and no HPII, and answers HPII0004.
            Assert.Equal("HPII0004", Value(ws.SearchHPII("<XML><SEARCHTYPE>0</SEARCHTYPE><DATABASE>" + TestEnv.Database + "</DATABASE><USER_ID>u</USER_ID></XML>"), "ERROR_CODE"));
        }

        [Fact]
        public void SearchHpiiOutOfDirectoryResolvesTheProvider()
        {
            // The resolved provider answers HISTATUS A and is audited under its HPII and the
            // individual-provider operation name.
            string response = ws.SearchHpiiOutOfDirectory(Request("<SEARCHTYPE>0</SEARCHTYPE><HPII>8003610000010104</HPII><FAMILY_NAME>Williams</FAMILY_NAME>"));

            Assert.Equal("", Value(response, "ERROR_CODE"));
            Assert.Equal("A", Value(response, "HISTATUS"));
            Assert.Equal(1, Count("select count(*) from HI_Audit_Trail where Transaction_ID = @T and Identifier = '8003610000010104' " +
                "and HI_Service_Operation = 'ProviderSearchForProviderIndividual'", "T", Value(response, "HI_TRANSACTION_ID")));

            // A no-match answer audits the error under the out-of-directory request's HPII and names.
            string noMatch = ws.SearchHpiiOutOfDirectory(Request("<SEARCHTYPE>0</SEARCHTYPE><HPII>8003610000010104</HPII><FAMILY_NAME>Nguyen</FAMILY_NAME><GIVEN_NAME>David</GIVEN_NAME>"));
            // Other names with the same HPII give no match and answer 01439.
            Assert.Equal("01439", Value(noMatch, "ERROR_CODE"));
            Assert.Equal(1, Count("select count(*) from HI_Audit_Error where Transaction_ID = @T and Identifier = '8003610000010104' " +
                "and Family_Name = 'Nguyen' and Given_Name = 'David'", "T", Value(noMatch, "HI_TRANSACTION_ID")));
        }

        [Fact]
        public void SearchHPIOAnswersTheOrganisationAndItsLinks()
        {
            // With HPIO_LINK_SEARCH_TYPE Children, the answer carries one linked organisation and
            // two linked providers. With the organisation itself, they make the 4 response
            // identifiers counted below.
            string response = ws.SearchHPIO(Request("<SEARCHTYPE>0</SEARCHTYPE><HPIO>8003620000010103</HPIO><HPIO_LINK_SEARCH_TYPE>Children</HPIO_LINK_SEARCH_TYPE>"));

            Assert.Equal("", Value(response, "ERROR_CODE"));
            XElement organisation = XElement.Parse(response).Element("ORGANISATION_LIST").Elements("ORGANISATION").Single();
            Assert.Equal("8003620000010103", organisation.Element("HPIO").Value);
            Assert.Equal("8003620000030309", organisation.Element("LINKED_ORGANISATION_LIST").Element("ORGANISATION").Element("HPIO").Value);
            Assert.Equal(2, organisation.Element("LINKED_PROVIDER_LIST").Elements("PROVIDER").Count());
            // The audit keeps the organisation, its linked organisation and providers as response identifiers.
            Assert.Equal(4, Count("select count(*) from HI_Audit_Trail_Response r join HI_Audit_Trail t on t.Audit_Trail_ID = r.Audit_Trail_ID " +
                "where t.Transaction_ID = @T", "T", Value(response, "HI_TRANSACTION_ID")));

            // SEARCHTYPE 1 finds by organisation name and state; only one organisation matches.
            string byName = ws.SearchHPIO(Request("<SEARCHTYPE>1</SEARCHTYPE><ORGANISATION>Riverside</ORGANISATION><STATE>VIC</STATE>"));
            Assert.Equal("8003620000020201", XElement.Parse(byName).Element("ORGANISATION_LIST").Elements("ORGANISATION").Single().Element("HPIO").Value);
        }

        [Fact]
        public void UpdateReferenceDataReplacesTheLists()
        {
            // A stale code in list 0 must be gone afterwards, which shows the update replaces a
            // list rather than merging into it.
            HI.Execute("insert into HI_Reference_Data (List_Type, Code, Description) values (0, 'OLD', 'Stale')");

            // The empty body still carries database, user and branch; success answers
            // <XML>OK</XML>.
            Assert.Equal("<XML>OK</XML>", ws.UpdateReferenceData(Request("")));

            var providerTypes = HI.Query("select Code from HI_Reference_Data where List_Type = 0 order by Code", r => r.GetString(0));
            Assert.Equal(new[] { "MED", "NUR", "PHA" }, providerTypes.ToArray());
            Assert.Equal("Clinic", HI.Scalar("select Description from HI_Reference_Data where List_Type = 5 and Code = 'CLIN'"));
            // Tokens and operating systems keep lists of their own.
            Assert.Equal(1, Count("select count(*) from HI_Reference_Data where List_Type = 5"));
            Assert.Equal("PKI", HI.Scalar("select Code from HI_Reference_Data where List_Type = 6"));
            Assert.Equal("Windows", HI.Scalar("select Code from HI_Reference_Data where List_Type = 7"));
        }

        [Fact]
        public void LastIHIRequestStatusIsErrorWhileTheLastRequestFailed()
        {
            // Mary Smith's IHI with a wrong family name is not found.
            string ihi = "8003608166690537";
            // A failed search leaves ERROR as the last status for this IHI; the next successful
            // search turns it back to OK.
            ws.SearchIHI(IhiRequest("<IHI_NUMBER>" + ihi + "</IHI_NUMBER>", "Smyth", "Mary", "F", "19480512"));
            Assert.Equal("ERROR", ws.GetLastIHIRequestStatus(ihi, TestEnv.Database));

            ws.SearchIHI(IhiRequest("<IHI_NUMBER>" + ihi + "</IHI_NUMBER>", "Smith", "Mary", "F", "19480512"));
            Assert.Equal("OK", ws.GetLastIHIRequestStatus(ihi, TestEnv.Database));
            // An IHI with no request on record answers OK.
            Assert.Equal("OK", ws.GetLastIHIRequestStatus("8003608166699999", TestEnv.Database));

            // A concurrent call naming another database does not switch this call's database.
            int failures = 0;
            // The other thread's calls may throw because its database does not exist, so their
            // exceptions are ignored; only this thread's 40 calls are counted.
            var other = new System.Threading.Thread(() =>
            {
                for (int i = 0; i < 40; i++)
                    try { new OfficeHIWS().GetLastIHIRequestStatus(ihi, "localhost:/nonexistent/other.fdb"); } catch (Exception) { }
            });
            other.Start();
            for (int i = 0; i < 40; i++)
                try { ws.GetLastIHIRequestStatus(ihi, TestEnv.Database); } catch (Exception) { failures++; }
            other.Join();
            Assert.Equal(0, failures);
        }

        [Fact]
        public void AuditHelpersTakeAnIdWithoutGuidAndAResultWithoutHpii()
        {
            // An ID with no GUID inside still yields an upper-case, hyphenated GUID. The audit
            // call after it passes as long as it returns without throwing; nothing is asserted
            // about its rows.
            Assert.Matches("^[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}$", DataHelper.GetHITransactionID("message-1"));
            // A status without an HPII, as a search that finds no match may answer, audits nothing more.
            HICommon.CreateAuditForOutOfDirectoryResponse(0, new nehta.mcaR50.ProviderSearchForProviderIndividual.searchForProviderIndividualResponse
            {
                searchForProviderIndividualResult = new nehta.mcaR50.ProviderSearchForProviderIndividual.searchForProviderIndividualResult { status = "I" }
            });
        }
    }
}
