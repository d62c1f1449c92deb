/*
 * Runs an action against the IFileOperations service on the dispatcher and returns the resulting
 * ApiResponse. FilePathArguments is the JSON shape with a single filePath property.
 */
using cytaRia;
using Newtonsoft.Json;
using System;

internal sealed class FileActionHandler : ViewModelHostBase
{
    private class FilePathArguments
    {
        private string filePath;

        [JsonProperty("filePath")]
        public string FilePath
        {
            get
            {
                return this.filePath;
            }
            set
            {
                this.filePath = value;
            }
        }
    }

    private ApiResponse InvokeFileOperation(Action<IFileOperations> action)
    {
        // The service is resolved on the calling thread before dispatching, so only the action
        // itself runs on the dispatcher.
        IFileOperations requiredService = ServiceLocator.GetRequiredService<IFileOperations>();
        return this.InvokeActionOnDispatcher(delegate
        {
            action(requiredService);
        });
    }
}
