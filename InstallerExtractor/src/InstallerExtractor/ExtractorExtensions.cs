using System;
using System.Text;

namespace InstallerExtractor
{
    /// <summary>
    /// Extension for Extractor.
    /// </summary>
    internal static class ExtractorExtensions
    {
        /// <summary>
        /// Check exception, that exception is not OverallException (like <see cref="StackOverflowException"/> and <see cref="OutOfMemoryException"/>
        /// </summary>
        /// <param name="exception">Exception to check</param>
        /// <returns>False if exception is overall, True else</returns>
        public static bool IsOverallHandledException(this Exception exception) => !(exception is StackOverflowException) && !(exception is OutOfMemoryException);

        /// <summary>
        /// Error message.
        /// </summary>
        /// <param name="ex">Exception</param>
        /// <param name="message">Message text</param>
        public static void HandleException(this Exception ex, string message)
        {
            try
            {
                LogWrapper.Error(message, ex);
            }
            catch (Exception e) when (e.IsOverallHandledException())
            {
                LogWrapper.ShowError(ex.ToText());
            }
        }

        /// <summary>
        /// Write exception to string.
        /// </summary>
        /// <param name="exception">Exception</param>
        /// <returns>Exception text</returns>
        public static string ToText(this Exception exception)
        {
            var sb = new StringBuilder();
            var isInnerException = false;

            var innerExceptionText = ExtractorResourcesManager.Instance["LogWrapperToText_InnerException"];
            var exceptionText = ExtractorResourcesManager.Instance["LogWrapperToText_Exception"];
            var messageText = ExtractorResourcesManager.Instance["LogWrapperToText_Message"];
            var sourceText = ExtractorResourcesManager.Instance["LogWrapperToText_Source"];
            var targetSiteText = ExtractorResourcesManager.Instance["LogWrapperToText_TargetSite"];

            while (exception != null)
            {
                string exceptionString = isInnerException ? $"{innerExceptionText} {exception.GetType()}" : $"{exceptionText} {exception.GetType()}";
                sb.AppendLine(exceptionString);
                sb.AppendLine($"{messageText}: {exception.Message}");
                if (exception.Source.IsNotNullOrWhiteSpace()) sb.AppendLine($"{sourceText}: {exception.Source}");
                if (exception.TargetSite?.Name.IsNotNullOrWhiteSpace() == true) sb.AppendLine($"{targetSiteText}: {exception.TargetSite.Name}");
                sb.AppendLine();
                sb.AppendLine();

                exception = exception.InnerException;
                isInnerException = true;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Check IsNullOrWhiteSpace and IsEmpty.
        /// </summary>
        /// <param name="value">String object</param>
        /// <returns>True if string is not null or white space and not empty</returns>
        public static bool IsNotNullOrWhiteSpace(this string value) => !(string.IsNullOrWhiteSpace(value) || string.IsNullOrEmpty(value));

        /// <summary>
        /// Если это GUID и позволяет читать последовательность из GUID-а - то читает последовательность
        /// </summary>
        /// <param name="name">NAME ключа из в реестре</param>
        public static string EncryptGuidName(this string name)
        {
            try
            {
                if (!Guid.TryParse(name, out _))
                {
                    return name;
                }
                name = name.Remove(0, 1);
                name = name.Remove(name.Length - 1, 1);
                return name.Substring(4, 4);
            }
            catch (Exception ex) when (ex.IsOverallHandledException())
            {
                return name;
            }
        }
    }
}
