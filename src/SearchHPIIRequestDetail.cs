/*
 * A plain holder for one parsed HPII search request: the branch, the database connection string,
 * the user id, the request bodies for directory and out-of-directory searches, and the search
 * type. Its fields start empty or newly created, so a parser can fill members directly.
 */
using nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual;
using nehta.mcaR50.ProviderSearchForProviderIndividual;

namespace PelraLin
{
    public class SearchHPIIRequestDetail
    {
        public string branchCode = "";
        public string database = "";
        public string userId = "";
        public searchHIProviderDirectoryForIndividual searchHPIIRequest = new searchHIProviderDirectoryForIndividual();   
        public searchForProviderIndividual searchHPIIOutOfDirectoryRequest = new searchForProviderIndividual();
        public SearchType searchType;
    }
}
