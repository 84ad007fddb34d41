// Stand-in for the Low Poly Fence Pack's DoorController: swings a door between its closed and open rotation.
using UnityEngine;

namespace BrokenVector.LowPolyFencePack
{
    public class DoorController : MonoBehaviour
    {
        internal enum DoorState { Open, Closed }

        [SerializeField] private DoorState initialState = DoorState.Closed;
        [SerializeField] private float openAngle = 90f;

        private DoorState currentState;
        private Quaternion closedRotation;
        private bool initialized;

        internal bool IsOpen
        {
            get
            {
                Initialize();
                return currentState == DoorState.Open;
            }
        }

        private void Awake() => Initialize();

        private void Initialize()
        {
            if (initialized)
                return;
            initialized = true;
            closedRotation = transform.localRotation;
            if (initialState == DoorState.Open)
                closedRotation = closedRotation * Quaternion.Euler(0f, -openAngle, 0f);
            currentState = initialState;
        }

        public void ToggleDoor() => SetState(IsOpen ? DoorState.Closed : DoorState.Open);

        private void SetState(DoorState state)
        {
            Initialize();
            currentState = state;
            transform.localRotation = state == DoorState.Open ? closedRotation * Quaternion.Euler(0f, openAngle, 0f) : closedRotation;
        }
    }
}
