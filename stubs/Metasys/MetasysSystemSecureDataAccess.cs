// Stand-in for JCI's Metasys secure data access library (MetasysSystemSecureDataAccess): the sign-in
// to the Metasys site director stand-in (MetasysSite) and the header handler that carries the session
// to the SOAP client. A wrong user or password answers non-zero with "Authentication failed".
namespace MetasysSystemSecureDataAccess
{
    public interface MSSDAAPI
    {
        int LoginUser(string siteDirector, string userName, string password, ref object status);
        int InitMethodAuthentication(string siteTime, string methodName, string reference, ref object status);
        object headerHandler { get; }
    }

    public class MSSDAAPIClass : MSSDAAPI
    {
        string session;

        public object headerHandler { get { return session; } }

        public int LoginUser(string siteDirector, string userName, string password, ref object status)
        {
            session = MetasysSite.Login(userName, password);
            status = session == null ? "Authentication failed" : "Success";
            return session == null ? 1 : 0;
        }

        public int InitMethodAuthentication(string siteTime, string methodName, string reference, ref object status)
        {
            bool signedIn = MetasysSite.SignedIn(session);
            status = signedIn ? "Success" : "Invalid session token";
            return signedIn ? 0 : 1;
        }
    }
}
