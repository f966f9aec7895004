// Stand-in for the Unity engine's UnityWebRequestAsyncOperation: what a coroutine yields to wait for
// a web request; done when the request has finished.
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        private readonly Task _request;

        internal UnityWebRequestAsyncOperation(Task request)
        {
            _request = request;
        }

        public override bool isDone => _request.IsCompleted;
    }
}
