using System;

namespace Shared.Storage.Databases
{
    /// <summary>
    /// An open connection outside any transaction; disposing it gives the connection back.
    /// </summary>
    public interface IDatabaseConnection : IDatabaseQueryable, IDisposable
    {
    }
}
