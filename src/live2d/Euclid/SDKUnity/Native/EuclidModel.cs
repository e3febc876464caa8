/*
 * The component the host puts on a model's GameObject. Start builds the native model from the
 * configured body, under this object's transform and seen from the main camera; each frame Update
 * and LateUpdate update and draw it, and OnDestroy releases it.
 */
using UnityEngine;

namespace live2d.Euclid.SDKUnity.Native
{
	public class EuclidModel : MonoBehaviour
	{
		public EuclidModelConfig configure;

		EuclidModelNative _nativeModel;

		void Start()
		{
			_nativeModel = new EuclidModelNative(configure);
			_nativeModel.SetBody(configure.euclidBody);
			Camera mainCamera = Camera.main;
			_nativeModel.InitContext(transform, mainCamera != null ? mainCamera.transform : null, false);
		}

		void Update()
		{
			_nativeModel.Update();
		}

		void LateUpdate()
		{
			_nativeModel.Draw();
		}

		void OnDestroy()
		{
			_nativeModel.Dispose();
		}

		public void SetParameterValue(string parameterName, float value)
		{
			_nativeModel.SetParameterValue(parameterName, value);
		}

		public float GetParameterValue(string parameterName)
		{
			return _nativeModel.GetParameterValue(parameterName);
		}

		public ParameterInfo[] GetParametersInfo()
		{
			return _nativeModel.GetParametersInfo();
		}
	}
}
