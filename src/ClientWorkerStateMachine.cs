namespace NationalInstruments.Skyline.OpcClient
{
    /// <summary>
    /// Holds the state of a client worker. The OPC UA stack's callbacks and the HTTP requests
    /// change it from different threads, so every access is locked.
    /// </summary>
    public class ClientWorkerStateMachine
    {
        private readonly object _lock = new object();
        private ClientWorkerState _state = ClientWorkerState.NotInitialized;

        /// <summary>
        /// Current state.
        /// </summary>
        public ClientWorkerState State
        {
            get
            {
                lock (_lock)
                {
                    return _state;
                }
            }
        }

        /// <summary>
        /// Moves to a new state.
        /// </summary>
        /// <param name="newState">The state to move to.</param>
        /// <returns>True if the state changed, false if it already was the new state.</returns>
        public bool UpdateStateMachine(ClientWorkerState newState)
        {
            lock (_lock)
            {
                if (_state == newState)
                {
                    return false;
                }
                _state = newState;
                return true;
            }
        }
    }
}
