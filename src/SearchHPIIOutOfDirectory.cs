/*
 * Runs an HI service provider search for an individual outside the directory and returns the
 * result as XML. The public method parses the request XML and stores its database string in the
 * shared OfficeDBConnection setting, which the audit writes use. It then calls the private search,
 * which builds the product and agent identity, loads the client certificate, sends the request,
 * writes audit trail and audit error records, and copies the first service message into the
 * response detail. When the returned code is WSE0134, the private method stores the returned HPII
 * and clears the error fields, and the public method runs the search one more time with that
 * number.
 */
using System;
using System.Xml;
using System.Xml.XPath;

using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using nehta.mcaR50.ProviderSearchForProviderIndividual;
using Nehta.VendorLibrary.HI;
using Renmera.Exceptions;
using Renmera.Common;
using Renmera.Office.Data;

namespace PelraLin
{
    public class SearchHPIIOutOfDirectory
	{
		/// <summary>
		/// Each outcome ends as response XML. HIServiceException and OfficeHIException become error
		/// fields, and any other exception becomes code HPII0001 with its message.
		/// </summary>
		public string SearchHpiiClientRequestOutOfDirectory(string requestXML)
		{
			SearchHPIIResponseDetail responseDetail = new SearchHPIIResponseDetail();

			ZedLog.Log(LogCategory.Information, "Begin SearchOutOfDirectoryHPII");
			ZedLog.Log(LogCategory.Debug, "XML received from client (requestXML): " + requestXML);

			SearchHPIIRequestDetail requestDetail = null;

			try
			{
                // The connection string must be set before the search runs, because the audit
                // calls inside it write to this database.
                requestDetail = HICommon.PrepareRequestFromXMLOutOfDirectory(requestXML);
				OfficeDBConnection.OfficeDBConnectionString = requestDetail.database;

				SearchHPIIRequestOutOfDirectory(requestDetail, ref responseDetail);

                // There is only one retry. HICode is cleared and the request number is replaced
                // with ResolvedHPII. If the second search also returns WSE0134, its result is
                // returned as it stands.
                if (responseDetail.HICode.Equals("WSE0134")) /* Code for HPIO has changed */
                {
					responseDetail.HICode = "";
					requestDetail.searchHPIIOutOfDirectoryRequest.hpiiNumber = responseDetail.ResolvedHPII;
                    SearchHPIIRequestOutOfDirectory(requestDetail, ref responseDetail);
				}

				ZedLog.Log(LogCategory.Debug, "XML Parsed Successfully");
			}
			catch (HIServiceException)
			{
            }
			catch (OfficeHIException ex)
			{
				// Other failures carry their own code and message into the response.
				responseDetail.ErrorCode = ex.Code;
				responseDetail.ErrorMessage = ex.Message;
			}
			catch (Exception ex)
			{
				// The HPII0001 code and the wrapped message let the client tell an unexpected
				// error apart from an HI service code.
				ZedLog.LogError(ex, "SearchHpiiClientRequestOutOfDirectory");
				responseDetail.ErrorCode = "HPII0001";
				responseDetail.ErrorMessage = "Error Unexpected : [" + ex.Message + "] in searchHPII";
			}
			finally
			{
				ZedLog.Log(LogCategory.Information, "End SearchHPII");
			}

			// For HIServiceException there is nothing to add here, because the search already
			// filled the HI and error fields before throwing.
			return HICommon.PrepareResponseXML(responseDetail);
		}

		/// <summary>
		/// The caller's responseDetail is filled in place. Any HI service message other than
		/// WSE0134 leads to an HIServiceException after the audit error is written.
		/// </summary>
		private void SearchHPIIRequestOutOfDirectory(SearchHPIIRequestDetail requestDetail, ref SearchHPIIResponseDetail responseDetail)
		{
			// This time stands until a successful call replaces it with the SOAP request
			// timestamp, so fault audits record the local start time.
			responseDetail.RequestDate = DateTime.Now;


			// set product information
			ProductType productType = new ProductType();

            // The product header sent with each call comes from HIServiceConstants.
            productType.platform = HIServiceConstants.Platform;
			productType.productName = HIServiceConstants.ProductName;
			productType.productVersion = HIServiceConstants.ProductVersion;

			productType.vendor = new QualifiedId();
			productType.vendor.id = HIServiceConstants.VendorId;
			productType.vendor.qualifier = HIServiceConstants.VendorQualifier;


			// set agent information
			QualifiedId agentId = new QualifiedId();

			// The agent is the requesting user's id, tagged with the user qualifier.
			agentId.qualifier = HIServiceConstants.UserQualifier;
			agentId.id = requestDetail.userId;

		
			// Here you set up the certificate to be used for authentication
			string certThumbprint = "";
			string uri = "";
			// The thumbprint and endpoint URI both come from configuration. The thumbprint is
			// trimmed before the store lookup.
			Configuration.GetHIServiceDetails(ref certThumbprint, ref uri);
			string error;


			// The certificate is looked up in the local machine TrustedPeople store. The error
			// text is returned but not checked here.
			X509Certificate2 X509Cert = X509CertificateUtils.GetCertificateFromLocalStore(StoreName.TrustedPeople, StoreLocation.LocalMachine, certThumbprint.Trim(), true, out error);
			X509Certificate2 usedInServiceAddressing = X509Cert;
            // The same certificate object is passed twice to the client constructor.
            ProviderSearchForProviderIndividualClient client = new ProviderSearchForProviderIndividualClient(new Uri(uri), productType, agentId, null, X509Cert, usedInServiceAddressing);

			try
			{
				ZedLog.Log(LogCategory.Debug, "Pre client.HPIISearch");

				try
				{
					
					searchForProviderIndividualResponse response = null;
					
					try
					{
						// The transaction id, operation name and version are set only after a call
						// that returns normally. On a fault, TransactionId stays null.
						response = client.ProviderIndividualSearch(requestDetail.searchHPIIOutOfDirectoryRequest);
                        
                        responseDetail.TransactionId = client.SoapMessages.SoapRequestMessageId;
                        responseDetail.HIServiceOperation = "ProviderSearchForProviderIndividual";
                        responseDetail.HIServiceVersion = "5.0.0";
                        responseDetail.RequestDate = client.LastSoapRequestTimestamp.created;
                    }
					catch (FaultException faultException)
					{
						ZedLog.Log(LogCategory.Error, "FaultException response in SearchHPII");
						ZedLog.Log(LogCategory.Debug, "Last Soap Request: " + client.SoapMessages.SoapRequest);
						ZedLog.Log(LogCategory.Debug, "Last Soap Response: " + client.SoapMessages.SoapResponse);
						// A fault with detail is turned into service message fields. Only the
						// first message is copied, and the fields stay empty when there are no
						// messages.
						MessageFault messageFault = faultException.CreateMessageFault();
            
						if (messageFault.HasDetail)
						{
                            System.Xml.XmlElement faultDetail = messageFault.GetDetail<System.Xml.XmlElement>();
							var faultDetails = HIUtils.Deserialize<ServiceMessagesType>(faultDetail);
                			
							responseDetail.HIHighestSeverity = faultDetails.highestSeverity.ToString();
							if ( (faultDetails.serviceMessage != null) && (faultDetails.serviceMessage.Length > 0)) 
							{
								responseDetail.HISeverity = faultDetails.serviceMessage.Length > 0 ? faultDetails.serviceMessage[0].severity.ToString() : "";
								responseDetail.HICode = faultDetails.serviceMessage.Length > 0 ? faultDetails.serviceMessage[0].code : "";
								responseDetail.HIReason = faultDetails.serviceMessage.Length > 0 ? faultDetails.serviceMessage[0].reason : "";
							}
							responseDetail.ErrorCode = responseDetail.HICode;
							responseDetail.ErrorMessage = responseDetail.HIReason;
							// If there is no reason text, the error message falls back to the
							// fault's own reason. An empty code then falls back to that message,
							// so the audit and the client always see something.
							if ( responseDetail.ErrorMessage.Length == 0 ) responseDetail.ErrorMessage = messageFault.Reason.ToString();
							if ( ( responseDetail.ErrorCode.Length == 0 ) && ( responseDetail.ErrorMessage.Length != 0 ) ) 	responseDetail.ErrorCode = responseDetail.ErrorMessage;
							// The audit error records the requested HPII, the family name and the
							// first given name (if any) alongside the fault. A null transaction id
							// is written as an empty string.
							Renmera.Office.Data.HI.AddAuditError(responseDetail.TransactionId == null ? "" : DataHelper.GetHITransactionID(responseDetail.TransactionId), responseDetail.RequestDate, responseDetail.ErrorCode, responseDetail.ErrorMessage, DataHelper.GetHPIINumber(requestDetail.searchHPIIOutOfDirectoryRequest.hpiiNumber), null, requestDetail.searchHPIIOutOfDirectoryRequest.familyName, requestDetail.searchHPIIOutOfDirectoryRequest.givenName == null ? null : requestDetail.searchHPIIOutOfDirectoryRequest.givenName[0], null);

							// The HIServiceException goes up through the outer handlers untouched
							// and ends at the public method, which returns the fields already set.
							throw new HIServiceException(responseDetail.HIHighestSeverity, responseDetail.HICode, responseDetail.HISeverity, responseDetail.HIReason);
						}
						// A fault without detail is reported as an unexpected error.
						throw;
					}
					finally
					{
						// This block runs whether or not the call failed, so an audit trail row is
						// written for every attempt. When the call faulted, response is null, the
						// HPII recorded is empty, and a null response is passed to the response
						// audit.
						ZedLog.Log(LogCategory.Debug, "Post client.HPIISearch");
						ZedLog.Log(LogCategory.Debug, "Last Soap Request: " + client.SoapMessages.SoapRequest);
						ZedLog.Log(LogCategory.Debug, "Last Soap Response: " + client.SoapMessages.SoapResponse);
			
						string responseHpiiIn = "";

						if (response != null && response.searchForProviderIndividualResult != null && !string.IsNullOrEmpty(response.searchForProviderIndividualResult.hpiiNumber))
						{
							responseHpiiIn = response.searchForProviderIndividualResult.hpiiNumber;
						}

                        int auditTrailId = Renmera.Office.Data.HI.AddAuditTrail(responseDetail.RequestDate, responseDetail.TransactionId == null ? "" : DataHelper.GetHITransactionID(responseDetail.TransactionId), DataHelper.GetHPIINumber(responseHpiiIn), null, requestDetail.userId, requestDetail.branchCode, "ProviderSearchForProviderIndividual", "5.0.0");
						HICommon.CreateAuditForOutOfDirectoryResponse(auditTrailId, response);
					}


					// A result is read only when the call returned one. The status and the first
					// service message become the response fields.
					if (response != null && response.searchForProviderIndividualResult != null)
					{
						responseDetail.HIStatus = response.searchForProviderIndividualResult.status;

						// A returned WSE0134 carries the HPII to retry with, kept in ResolvedHPII
						// for the public method.
						if (response.searchForProviderIndividualResult.serviceMessages != null && response.searchForProviderIndividualResult.serviceMessages.serviceMessage.Length > 0)
						{

							responseDetail.HIHighestSeverity = response.searchForProviderIndividualResult.serviceMessages.highestSeverity.ToString();
							responseDetail.HISeverity = response.searchForProviderIndividualResult.serviceMessages.serviceMessage[0].severity.ToString();
							responseDetail.HICode = response.searchForProviderIndividualResult.serviceMessages.serviceMessage[0].code;
							responseDetail.HIReason = response.searchForProviderIndividualResult.serviceMessages.serviceMessage[0].reason;

                            if (responseDetail.HICode.Equals("WSE0134")) /* Code for HPIO has changed */
                            {
                                responseDetail.ResolvedHPII = response.searchForProviderIndividualResult.hpiiNumber;
                            }

                            responseDetail.ErrorCode = responseDetail.HICode;
							responseDetail.ErrorMessage = responseDetail.HIReason;
						}
					}
				}
				catch (FaultException faultException)
				{
					// A fault rethrown by the inner handler because it had no detail lands here.
					// With no detail, it is rethrown again and reaches the general handler below.
					ZedLog.Log(LogCategory.Error, "FaultException response in SearchHPII");
					ZedLog.Log(LogCategory.Debug, "Last Soap Request: " + client.SoapMessages.SoapRequest);
					ZedLog.Log(LogCategory.Debug, "Last Soap Response: " + client.SoapMessages.SoapResponse);
					MessageFault messageFault = faultException.CreateMessageFault();
		            
					// Unlike the inner handler, this path does not fall back to the fault reason
					// when the codes are empty.
					if (messageFault.HasDetail)
					{
                        System.Xml.XmlElement faultDetail = messageFault.GetDetail<System.Xml.XmlElement>();
                        var faultDetails = HIUtils.Deserialize<ServiceMessagesType>(faultDetail);
                			
						responseDetail.HIHighestSeverity = faultDetails.highestSeverity.ToString();
						responseDetail.HISeverity = faultDetails.serviceMessage.Length > 0 ? faultDetails.serviceMessage[0].severity.ToString() : "";
						responseDetail.HICode = faultDetails.serviceMessage.Length > 0 ? faultDetails.serviceMessage[0].code : "";
						responseDetail.HIReason = faultDetails.serviceMessage.Length > 0 ? faultDetails.serviceMessage[0].reason : "";
						responseDetail.ErrorCode = responseDetail.HICode;
						responseDetail.ErrorMessage = responseDetail.HIReason;

						Renmera.Office.Data.HI.AddAuditError(DataHelper.GetHITransactionID(responseDetail.TransactionId), responseDetail.RequestDate, responseDetail.ErrorCode, responseDetail.ErrorMessage, DataHelper.GetHPIINumber(requestDetail.searchHPIIOutOfDirectoryRequest.hpiiNumber), null, requestDetail.searchHPIIOutOfDirectoryRequest.familyName, requestDetail.searchHPIIOutOfDirectoryRequest.givenName == null ? null : requestDetail.searchHPIIOutOfDirectoryRequest.givenName[0], null);

						throw new HIServiceException(responseDetail.HIHighestSeverity, responseDetail.HICode, responseDetail.HISeverity, responseDetail.HIReason);
					}
					// A fault without detail is reported as an unexpected error.
					throw;
				}
				// Any service message code from a normal response is audited as an error, whether
				// it is WSE0134 or not.
				if (responseDetail.HICode != string.Empty)
				{
					Renmera.Office.Data.HI.AddAuditError(DataHelper.GetHITransactionID(responseDetail.TransactionId), responseDetail.RequestDate, responseDetail.ErrorCode, responseDetail.ErrorMessage, DataHelper.GetHPIINumber(requestDetail.searchHPIIOutOfDirectoryRequest.hpiiNumber), null, requestDetail.searchHPIIOutOfDirectoryRequest.familyName, requestDetail.searchHPIIOutOfDirectoryRequest.givenName == null ? null : requestDetail.searchHPIIOutOfDirectoryRequest.givenName[0], null);

					/* Code for HPIO has changed */
					if (!responseDetail.HICode.Equals("WSE0134"))
                    {
						// Codes other than WSE0134 stop the search with the service message fields
						// already set.
						throw new HIServiceException(responseDetail.HIHighestSeverity, responseDetail.HICode, responseDetail.HISeverity, responseDetail.HIReason);
					}
					else
					{
						// For WSE0134 the error fields are cleared so the retry starts clean.
						// HICode is kept, because the public method tests it to decide on the
						// retry.
						responseDetail.ErrorCode = "";
						responseDetail.ErrorMessage = "";
						responseDetail.HIReason = "";
					}
				}
			}
			catch (OfficeHIException)
			{
				// Known exception types are rethrown unchanged so the general handler does not log
				// or wrap them.
				throw;
			}
			catch (HIServiceException)
			{
				// this is caught in the client functions.
				// rethrow to prevent generic exception catch block catching the exception.
				throw;
			}
			catch (Exception ex)
			{
				// Unexpected errors are logged here and rethrown. The public method then maps them
				// to HPII0001.
				ZedLog.LogError(ex, "SearchHPII");
				throw;
			}
		}

	}
}
