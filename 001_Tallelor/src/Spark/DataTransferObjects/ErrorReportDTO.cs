/*
 * Holds one error report as plain properties; with no DataContract attributes,
 * DataContractJsonSerializer writes each of its public read/write properties.
 */
using System;

namespace Tallelor.Spark.DataTransferObjects
{
    public class ErrorReportDTO
    {
        /// <summary>
        /// Nullable, so a report can leave this identifier out.
        /// </summary>
        public Guid? NameIdentifier { get; set; }

        public string UserName { get; set; }

        public string ErrorType { get; set; }

        public string Software { get; set; }

        public string Version { get; set; }

        public string Environment { get; set; }
        public bool Is64Bit { get; set; }

        public string ErrorDetails { get; set; }

        public string Device { get; set; }
    }
}
