/*
 * Two enums for monitoring mode and state, each reserving -1 for an undefined value.
 */
using VisualComponents.Create3D;

namespace ZALDETOR {
    public enum MonitoringMode {
        MODE_UNDEFINED = -1,
        MODE_WORKSPACE = 0,
        MODE_SAFETYSPACE = 1
    };

    public enum MonitoringState {
        STATE_UNDEFINED = -1,
        STATE_OK = 0,
        STATE_VIOLATED = 1
    };
}
