/*
 * Contract for applying an update, with optional progress reported as doubles.
 */
using BrireLor.Models;

namespace BrireLor.Services
{
    public interface IUpdater
    {
        Task UpdateAsync(UpdateInfo info, IProgress<double> progress = null);
    }
}
