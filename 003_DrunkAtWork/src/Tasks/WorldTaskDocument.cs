using Unity.Netcode;

namespace DrunkAtWork.Tasks;

/// <summary>Visible proof carried by a loader. It is not an authority.</summary>
public sealed class WorldTaskDocument : NetworkBehaviour
{
    public PlayerOfficeTask AssignedWorker { get; private set; }
    public uint TaskId { get; private set; }

    /// <summary>
    /// Plain properties, not network variables: only the instance this is called on holds these
    /// values.
    /// </summary>
    public void Initialize(PlayerOfficeTask worker, uint taskId)
    {
        AssignedWorker = worker;
        TaskId = taskId;
    }
}
