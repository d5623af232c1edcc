// Plain stand-in for the Cinemachine package's LensSettings (not the real Cinemachine).
namespace Unity.Cinemachine
{
    public struct LensSettings
    {
        public float FieldOfView;
        public float Dutch;
    }
}
