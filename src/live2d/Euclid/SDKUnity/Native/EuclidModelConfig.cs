/*
 * Settings of one model object, set in the host's inspector: the body to show, how its meshes are
 * placed and scaled, the joints that drive it and whether a worker thread updates it.
 */
using System;
using UnityEngine;

namespace live2d.Euclid.SDKUnity.Native
{
	[Serializable]
	public class EuclidModelConfig
	{
		public EuclidBody euclidBody;
		public bool UseThread;
		public Transform RootJoint;
		public Transform rootOffset;
		public Quaternion rootRotation = Quaternion.identity;
		/// <summary>
		/// localScale of every mesh object; depth offsets are divided by it.
		/// </summary>
		public float EuclidMeshScale = 1;
		public Vector3 CenterPosition;
		public DistanceMap DistanceMapping = new DistanceMap { lowerBound = 0, upperBound = 1 };

		/// <summary>
		/// Maps a native depth onto the range between the two bounds.
		/// </summary>
		[Serializable]
		public struct DistanceMap
		{
			public float lowerBound;
			public float upperBound;
			public Method method;

			public enum Method
			{
				Linear,
				Square
			}
		}
	}
}
