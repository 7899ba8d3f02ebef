/*
 * Carries the outcome of an operation as a pass flag, status text and integer error code. Static
 * factories build the success and failure cases, and all three properties remain settable
 * afterwards.
 */
namespace RKSV.Light.Common
{
    public class RetVal
    {
        /// <summary>
        /// Leaves Passed false, Status null and ErrorCode 0.
        /// </summary>
        public RetVal() 
        {

        }
        public RetVal(bool passed, string status = "passed", int errorcode = 0)
        {
            m_passed = passed;
            m_status = status;
            m_errorcode = errorcode;
        }
        public static RetVal OK()
        {
            return new RetVal(true, "passed", 0);
        }
        public static RetVal OK(string msg)
        {
            return new RetVal(true, msg, 0);
        }
        public static RetVal Error(string text, int code)
        {
            return new RetVal(false, text, code);
        }
        /// <summary>
        /// Produces error code 0, which is also the code for success, so callers must test Passed
        /// rather than ErrorCode.
        /// </summary>
        public static RetVal Error(string text)
        {
            return new RetVal(false, text, 0);
        }
        private string m_status;
        public string Status 
        {
            get { return m_status; }
            set { m_status = value; }
        }
        private int m_errorcode;
        public int ErrorCode
        {
            get { return m_errorcode; }
            set { m_errorcode = value; }
        }
        private bool m_passed;
        public bool Passed
        {
            get { return m_passed; }
            set { m_passed = value; }
        }
    }
}
