using UnityEngine;
using live2d.Euclid.SDKUnity.Native;

public class SampleScript : MonoBehaviour
{
    EuclidModel EuclidModel { get; set; }
    void Start()
    {
        // GetComponent returns null if absent, making Update throw.
        EuclidModel = GetComponent<EuclidModel>();
    }
    void Update()
    {
        // Rotate is per frame, not per second, so speed tracks frame rate.
        EuclidModel.configure.RootJoint.Rotate(new Vector3(1,0,0), 2);
    }
}
