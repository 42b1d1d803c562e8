/*
 * Two plain data holders with no logic of their own: SigningRequest carries a CSR byte array, a
 * response XML string, user, device, certificate and product fields and an error message, while
 * SpectrumInfo carries version strings, an msrHead value, a serial number and an integer key type.
 * Every property reads or writes its backing field directly, with no validation or conversion, so
 * callers do all checking.
 */
using System.Web;

namespace RKIWeb
{
    public class SigningRequest
    {
        /// <summary>
        /// Starts as null until set; the setter stores the caller's array reference, so later
        /// writes to that array show through CSR.
        /// </summary>
        private byte[] _CSR;
        /// <summary>
        /// String fields here start as empty strings rather than null, so reading one before any
        /// set yields "".
        /// </summary>
        private string _responseXML = "";

        private string _userName = "";
        private string _userPassword = "";
        private string _deviceSN = "";
        private string _certSN = "";
        private string _productName = "";

        /// <summary>
        /// Stays empty unless a caller sets it.
        /// </summary>
        private string _errorMessage = "";

        public SigningRequest()
        {

        }

        public byte[] CSR
        {
            get { return _CSR; }
            set { _CSR = value; }
        }

        public string responseXML
        {
            get { return _responseXML; }
            set { _responseXML = value; }
        }

        public string userName
        {
            get { return _userName; }
            set { _userName = value; }
        }

        public string userPassword
        {
            get { return _userPassword; }
            set { _userPassword = value; }
        }

        public string deviceSN
        {
            get { return _deviceSN; }
            set { _deviceSN = value; }
        }

        public string certSN
        {
            get { return _certSN; }
            set { _certSN = value; }
        }

        public string productName
        {
            get { return _productName; }
            set { _productName = value; }
        }

        public string errorMessage
        {
            get { return _errorMessage; }
            set { _errorMessage = value; }
        }
    }

    public class SpectrumInfo
    {
        /// <summary>
        /// Unlike SigningRequest, these strings have no initializer and read as null until set.
        /// </summary>
        private string _firmwareVersion;
        private string _applicationVersion;
        private string _msrHead;
        private string _hardwareVersion;
        private string _serialNumber;
        /// <summary>
        /// Reads as 0 until set.
        /// </summary>
        private int _keyType;

        public SpectrumInfo()
        {

        }

        public string firmwareVersion
        {
            get { return _firmwareVersion; }
            set { _firmwareVersion = value; }
        }

        public string applicationVersion
        {
            get { return _applicationVersion; }
            set { _applicationVersion = value; }
        }

        public string msrHead
        {
            get { return _msrHead; }
            set { _msrHead = value; }
        }

        public string hardwareVersion
        {
            get { return _hardwareVersion; }
            set { _hardwareVersion = value; }
        }

        public string serialNumber
        {
            get { return _serialNumber; }
            set { _serialNumber = value; }
        }

        public int keyType
        {
            get { return _keyType; }
            set { _keyType = value; }
        }
    }
   
}
