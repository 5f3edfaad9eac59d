/*
 * Carries an HTTP status code and message text, which ControllerHTTP.sendError writes as the
 * response status and HTML body.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace tileserver
{
    public class ControllerHTTPException : Exception
    {
        private int code;
        private String message;
        public ControllerHTTPException(int code, string message)
        {
            this.code = code;
            this.message = message;
        }
        public int getCode()
        {
            return code;
        }
        public String getMessage()
        {
            return message;
        }
    }
}
