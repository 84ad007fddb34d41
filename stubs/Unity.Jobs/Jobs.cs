// Stand-in for the Unity.Jobs package: IJob runs its Execute at once when scheduled.
namespace Unity.Jobs
{
    public interface IJob
    {
        void Execute();
    }

    public struct JobHandle
    {
        public void Complete() { }
    }

    public static class IJobExtensions
    {
        /// <summary>Runs the job's Execute on the calling thread; the returned handle is already complete.</summary>
        public static JobHandle Schedule<T>(this T jobData, JobHandle dependsOn = default) where T : struct, IJob
        {
            jobData.Execute();
            return default;
        }
    }
}
