using System.Xml.Serialization;
using ZuneWmduLib;

namespace WPDeviceUpdater
{
    /// <summary>
        /// Error information of the previous operation
        /// </summary>
        /// <remarks>
        /// If the ErrorCode is 0, it means that no error is detected.
        /// </remarks>
    public class UpdateErrorInfo
    {
        int errorCode;
        string errorDescription;

        /// <summary>
        /// Copies code and description out of the COM error object at construction, so later reads
        /// do not touch the COM object.
        /// </summary>
        public UpdateErrorInfo(IFirmwareUpdateErrorInfo errorInfo)
        {
            errorInfo.GetErrorCode(ref errorCode);
            errorInfo.GetErrorDescription(ref errorDescription);
        }

        public UpdateErrorInfo(int errorCode, string errorDescription)
        {
            this.errorCode = errorCode;
            this.errorDescription = errorDescription;
        }

        public int ErrorCode { get { return errorCode; } }
        public string ErrorDescription { get { return errorDescription; } }

    }
}
