// Plain stand-in for the Cinemachine package's PrioritySettings (not the real Cinemachine).
namespace Unity.Cinemachine
{
    public struct PrioritySettings
    {
        public int Value;

        public static implicit operator PrioritySettings(int value) => new PrioritySettings { Value = value };
    }
}
