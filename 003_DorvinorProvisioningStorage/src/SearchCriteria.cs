/*
 * Search criteria types: an abstract base with a protected constructor, and subclasses that select
 * users by user id (optionally as a substring) or by application names.
 */
namespace Dorvinor.Provisioning.Storage
{
    public abstract class SearchCriteria
    {
        protected SearchCriteria()
        {

        }
    }

    public class SearchByUserId : SearchCriteria
    {
        public string UserId;
        public bool SubstringMatch;

        public SearchByUserId() { }
    }

    public class SearchByLogons : SearchCriteria
    {
        public string[] Applications;

        public SearchByLogons() { }
    }


}
