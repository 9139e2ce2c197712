/*
 * Carries an integer Neptune result as an exception. IsNeptuneSuccessResult treats zero and every
 * positive result as success, and only negative codes as failure.
 */
using System;

namespace Platinum
{
    public class NeptuneException : Exception
    {
        public enum Result
        {
            SUCCESS = 0,
            FAILURE = -1
        }

        public NeptuneException(int result) : base("Neptune result " + result)
        {
            ResultCode = result;
        }

        public int ResultCode { get; private set; }

        public static bool IsNeptuneSuccessResult(int result)
        {
            return result >= 0;
        }
    }
}
