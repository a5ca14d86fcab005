/*
 * Exposes one event, RootChangeRequest, that carries RootChangedEventArgs.
 */
namespace FilePreparation.FileSystem.Interfaces
{
    using System;

    public interface IRootChangeRequest
    {
        event EventHandler<RootChangedEventArgs> RootChangeRequest;
    }
}
