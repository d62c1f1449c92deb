internal interface IProcessorFactory
{
    ApiResponse CreateProcessor(CallbackArgs args);
}
