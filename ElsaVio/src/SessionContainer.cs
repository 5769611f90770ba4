/*
 * Holds the session shared by the file and folder classes and builds callers from it. The session
 * supplies a caller, then CreateRestCaller sets the operation name, access token and method on it.
 */
namespace ElsaVio
{
    public class SessionContainer
    {
        protected SessionContainer(Session session)
        {
            Session = session;
        }

        protected Session Session { get; private set; }

        protected BaiduRestCaller CreateRestCaller(string operationName, string methodName)
        {
            BaiduRestCaller restCaller = Session.CreateRestCaller();
            restCaller.Operation = operationName;
            restCaller.InitParameters(Session, methodName);
            return restCaller;
        }
    }
}
