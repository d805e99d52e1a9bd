/*
 * Carries an operation's outcome: Ok sets Success to true with an optional payload, and Fail sets
 * it to false with an optional exception, leaving Data null.
 */
using System;

namespace AcademicPaperAssistant.Services
{
    public class ServiceResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        public object? Data { get; set; }
        public Exception? Exception { get; set; }

        public static ServiceResult Ok(string message = "操作成功", object? data = null)
        {
            return new ServiceResult { Success = true, Message = message, Data = data };
        }

        public static ServiceResult Fail(string message, Exception? ex = null)
        {
            return new ServiceResult { Success = false, Message = message, Exception = ex };
        }
    }
}
