// Plain stand-in for the Cinemachine package's CinemachineBlendDefinition (not the real Cinemachine).
namespace Unity.Cinemachine
{
    public struct CinemachineBlendDefinition
    {
        public enum Styles { EaseInOut }

        public Styles Style;
        public float Time;

        public CinemachineBlendDefinition(Styles style, float time)
        {
            Style = style;
            Time = time;
        }
    }
}
