/*
 * Lists the errors a device connection records in _lastError; GetStringFromLastError has a text
 * for each of them.
 */
namespace DeviceConnections
{
    /// <summary>
    /// The last error of a device connection; DeviceConnection.GetStringFromLastError gives its text.
    /// </summary>
    public enum LastError
    {
        /// <summary>
        /// First member, so its value is 0, and an unassigned LastError field reads as this
        /// failure.
        /// </summary>
        EE_FAILED_TO_CONNECT,
        EE_FAILED_TO_DISCONNECT,
        EE_FAILED_TO_ENABLE_DEVICE,
        EE_INVALID_DEVICE_TYPE,
        EE_SET_PROPERTY_FAILED,
        EE_ERROR_DELETE_DATA,
        EE_FAILED_SET_TIME,
        EE_ERROR_SENDING_USER_TO_DEVICE,
        EE_ERROR_READ_DATA,
        EE_ERROR_READ_USERS,
        EE_NO_ALLOW_READ_PRODUCT_CODE,
        EE_ERROR_READ_LOG,
        EE_HAND_OR_DOOR_FUNCTION_TIME_INVALID,
        EE_FAILED_TO_SET_TIME_ZONE,
        EE_INVALID_PARAM1,
        EE_ERROR_ENROLL,
        EE_ERROR_CANCEL_OPERATION
    }
}
