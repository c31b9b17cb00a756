/*
 * Exception that records the name of the missing model as well as the message; both constructors
 * set ModelName, and the second also keeps an inner exception.
 */
using System;

namespace TalroTix.Models
{
    /// <summary>
    /// Exception thrown when a model is not found
    /// </summary>
    public class ModelNotFoundException : Exception
    {
        public string ModelName { get; }

        public ModelNotFoundException(string modelName, string message) : base(message)
        {
            ModelName = modelName;
        }

        public ModelNotFoundException(string modelName, string message, Exception innerException) 
            : base(message, innerException)
        {
            ModelName = modelName;
        }
    }
}
