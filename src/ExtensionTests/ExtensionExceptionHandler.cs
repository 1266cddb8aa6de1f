/*
 * Turns an exception into error text of the form "Exception:", then its message, then the message
 * of its direct inner exception if there is one. One overload also sets the test result's status
 * and appends the text to its Details. The other returns the text through an out parameter.
 */
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;
using System;
using System.Runtime.ExceptionServices;
using System.Text;

namespace ExtensionTests
{
    public class ExtensionExceptionHandler
    {
        public static void HandleException(Exception ex, AbsTestResult result, ResultStatus suggestedResultStatus)
        {
            StringBuilder errorMessage = new StringBuilder();

            // The suggested status is applied even when ex is null. In that case only the
            // "Exception:" header is appended to Details.
            result.Status = suggestedResultStatus;

            errorMessage.Append("Exception:\r\n");
            if (ex != null)
            {
                errorMessage.Append(ex.Message);
                if (ex.InnerException != null)
                {
                    // Only one level of inner exception is reported. Any deeper inner exceptions
                    // are not included.
                    errorMessage.AppendFormat("\r\nInnerException:\r\n{0}", ex.InnerException.Message);
                }
            }

            result.Details += errorMessage.ToString();
        }

        public static void HandleException(Exception ex, out StringBuilder errorMessage)
        {
            errorMessage = new StringBuilder();

            errorMessage.Append("Exception:\r\n");
            if (ex != null)
            {
                errorMessage.Append(ex.Message);
                if (ex.InnerException != null)
                {
                    errorMessage.AppendFormat("\r\nInnerException:\r\n{0}", ex.InnerException.Message);
                }
            }
        }
    }
}
