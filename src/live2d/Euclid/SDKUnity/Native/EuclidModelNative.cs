/*
 * Wraps one native model, addressed by an integer id, and keeps its Unity-side meshes, bones and
 * parameters in step with it. InitContext builds a mesh for each art mesh that has a valid
 * texture, adds stencil masks when clipping is on, and links the model's bones to the root joint.
 * Each frame, Update records the clock and Draw finishes the frame. In direct mode, Update pushes
 * bone transforms and runs the native update, and Draw runs the native draw and then refreshes the
 * Unity meshes. In threaded mode, a worker runs the native update and draw; Draw waits for it,
 * refreshes the meshes, applies queued parameters and bones, then wakes it for the next frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace live2d.Euclid.SDKUnity.Native
{
	class EuclidModelNative : IDisposable
	{
		/// <summary>
		/// Log args.
		/// </summary>
		public TimeSpan cpuTimeOnUpdate { get; private set; }
		/// <summary>
		/// Both totals are cumulative, because the stopwatches are started and stopped but never
		/// reset, so per-frame cost is the difference between two readings.
		/// </summary>
		public TimeSpan cpuTimeOnRender { get; private set; }
		readonly System.Diagnostics.Stopwatch _stopwatchUpdate = new System.Diagnostics.Stopwatch();
		readonly System.Diagnostics.Stopwatch _stopwatchRender = new System.Diagnostics.Stopwatch();
		/// <summary>
		/// Copies the stopwatch totals once per Draw, after the mesh refresh and before the worker
		/// is woken again.
		/// </summary>
		void gatherPerformanceCounter() {
			cpuTimeOnUpdate = _stopwatchUpdate.Elapsed;
			cpuTimeOnRender = _stopwatchRender.Elapsed;
		}

		/// <summary>
		/// NativeEuclidModel parameters.
		/// </summary>
		internal readonly EuclidModelConfig configure;

		/// <summary>
		/// NativEuclidModel id.
		/// </summary>
		internal readonly int InternalModelId;

		/// <summary>
		/// list of mesh datas.
		/// </summary>
		List<EuclidMesh> _euclidMeshList = new List<EuclidMesh>();

		/// <summary>
		/// Transform.
		/// </summary>
		Transform _parentTransform;
		public Transform transform { get { return _parentTransform; } }
		Transform _cameraTransform;

		/// <summary>
		/// Maps each transform name under the root joint to its transform, filled depth-first by
		/// getChildBone.
		/// </summary>
		Dictionary<string, Transform> _fbxBonesUnderRootJoint = new Dictionary<string, Transform>();
		List<TargetFBXBone> _targetFBXBoneList = new List<TargetFBXBone>();

		/// <summary>
		/// The two AutoResetEvents hand control back and forth, so the worker and the main thread
		/// never drive the native model at the same time.
		/// </summary>
		System.Threading.Thread workerThread;
		System.Threading.AutoResetEvent workerGoAhead;
		System.Threading.AutoResetEvent doneUpdate;
		bool terminateWorker;
		bool threading;

		/// <summary>
		/// Creates the worker, which blocks on workerGoAhead until the first wakeUpdateThread, and
		/// creates the parameter queue that threaded SetParameterValue relies on.
		/// </summary>
		void ensureThreading()
		{
			workerGoAhead = new System.Threading.AutoResetEvent (false);
			doneUpdate = new System.Threading.AutoResetEvent (false);
			workerThread = new System.Threading.Thread (workerMain);
			workerThread.Start ();

			ensureParameterTempBuffer ();
		}

		/// <summary>
		/// Runs at the end of every Draw, while the worker is blocked. It creates the worker if
		/// threading was just switched on. If the last frame was threaded, it snapshots the clock
		/// and flushes queued parameters and bone transforms on the main thread. It signals the
		/// worker only when threading stays on, so switching it off simply leaves the worker
		/// waiting.
		/// </summary>
		void wakeUpdateThread() {
			bool nextThreading = configure.UseThread;

			if (nextThreading && workerThread == null) {
				ensureThreading ();
			} else if (threading) {
				// The worker reads clockSnapshot rather than clock, so it sees this snapshot and
				// not values that Update writes later.
				this.clockSnapshot = this.clock;

				ApplyPendingParameterValues ();
				ApplyPendingBoneValues ();
			}

			threading = nextThreading;
			if (threading) {
				workerGoAhead.Set ();
			}
		}

		/// <summary>
		/// Each loop runs one native update and draw, signals doneUpdate for Draw, then waits.
		/// terminateWorker is checked after every wake, so Dispose's Set lets it exit.
		/// </summary>
		void workerMain()
		{
			workerGoAhead.WaitOne ();

			while (!terminateWorker) {
				_update ();
				_nativeDraw ();

				doneUpdate.Set ();
				workerGoAhead.WaitOne ();
			}
		}


		/// <summary>
		/// Reused 16-float buffers that hold matrices in column-major order for the native calls.
		/// </summary>
		float[] _rootJointMatrix = new float[16];
		float[] _modelMatrix = new float[16];


		public EuclidModelNative(EuclidModelConfig configure)
		{
			this.configure = configure;

			// create NativeEuclidModel instance.
			InternalModelId = NativeInterface.ecdCreateEuclidModel();
		}


		public void InitContext(Transform parentTransform, Transform cameraTransform, bool isRight)
		{
			_parentTransform = parentTransform;
			_cameraTransform = cameraTransform;

			// native method call.
			NativeInterface.ecdInitContext(InternalModelId);

			var euclidBody = configure.euclidBody;

			var templateObject = EuclidMesh.CreateTemplateObject();


			UpdateMeshScaleFactor();


			int numArtMeshes = NativeInterface.ecdGetArtmeshesNum(InternalModelId);

			// create meshes.
			for (int m = 0 ; m < numArtMeshes; ++m)
			{
				var euclidMesh = new EuclidMesh(m, this);
				// A dropped mesh still uses up its native index, so list positions and MeshIndex
				// can differ after this.
				if (!euclidMesh.HasValidResourceId)
				{
					Debug.LogWarningFormat(
						"[Live2D Euclid] Drop ArtMesh \"{0}\" due to no valid texture.",
						euclidMesh.IdName
					);
					continue;
				}

				_euclidMeshList.Add(euclidMesh);

				// initialize mesh.
				euclidMesh.Initialize(isRight, templateObject);
			}

			// Stencil setup runs only after the mesh list is complete, because each mesh receives
			// the whole list. The materials are then set up in a later pass.
			if (euclidBody.IsClippingEnabled) {
				for (int m = 0; m < _euclidMeshList.Count; ++m) {
					_euclidMeshList [m].InitializeStencilMesh (_euclidMeshList, templateObject);
				}
			}

			for (int m = 0; m < _euclidMeshList.Count; ++m)
			{
				_euclidMeshList [m].SetupMainMaterial ();
			}

			if (euclidBody.IsClippingEnabled) {
				for (int m = 0; m < _euclidMeshList.Count; ++m) {
					_euclidMeshList [m].SetupStencilMaterial ();
				}
			}

			// Sized by the native art mesh count, not the list count, so it can be indexed by
			// MeshIndex.
			hasEnableMaskedMesh = new bool[numArtMeshes];

			InitializeBones();

			// In threaded mode the worker exists from here, but Draw keeps using the direct path
			// until the first wakeUpdateThread sets threading.
			if (configure.UseThread) {
				ensureThreading ();
			}

			// The template is only needed while the meshes are initialised above.
			UnityEngine.Object.DestroyImmediate (templateObject);
		}

		/// <summary>
		/// initialize body
		/// </summary>
		/// <param name="body">model.ecdm instance.</param>
		public void SetBody(EuclidBody body)
		{
			NativeInterface.ecdSetBody(InternalModelId, body.InternalBodyPtr);
		}

		#region Get Meshes
		public int GetArtmeshesNum()
		{
			return NativeInterface.ecdGetArtmeshesNum(InternalModelId);
		}
		public void GetArtmeshInfoLength(int index, out int AMIdNameLength, out int resouceIdLength)
		{
			NativeInterface.ecdGetArtmeshInfoLength(InternalModelId, index, out AMIdNameLength, out resouceIdLength);
		}
		public void GetArtmeshInfo(int index, byte[] artmeshIdName, byte[] ResourceId)
		{
			NativeInterface.ecdGetArtmeshInfo(InternalModelId, index, artmeshIdName, ResourceId);
		}
		public int GetArtmeshSortingOrder(int index)
		{
			return NativeInterface.ecdGetArtmeshSortingOrder(InternalModelId, index);
		}
		public int GetArtmeshNeedToDraw(int index)
		{
			return NativeInterface.ecdGetArtmeshNeedToDraw(InternalModelId, index);
		}
		public float GetArtmeshOpacity(int index)
		{
			return NativeInterface.ecdGetArtmeshOpacity(InternalModelId, index);
		}
		public float GetArtmeshDepth(int index)
		{
			return NativeInterface.ecdGetArtmeshDepth(InternalModelId, index);
		}
		public int GetArtmeshBlendMode(int index)
		{
			return NativeInterface.ecdGetArtmeshBlendMode(InternalModelId, index);
		}
		public float GetArtmeshStencilThreshold(int index)
		{
			return NativeInterface.ecdGetArtmeshStencilThreshold(InternalModelId, index);
		}
		public int GetArtmeshStencilNum(int index)
		{
			return NativeInterface.ecdGetArtmeshStencilNum(InternalModelId, index);
		}
		public int GetArtmeshStencilIdLength(int index, int stencilIndex)
		{
			return NativeInterface.ecdGetArtmeshStencilIdLength(InternalModelId, index, stencilIndex);
		}
		public void GetArtmeshStencilId(int index, int stencilIndex, byte[] id)
		{
			NativeInterface.ecdGetArtmeshStencilId(InternalModelId, index, stencilIndex, id);
		}
		public int GetArtmeshPositionsLength(int index)
		{
			return NativeInterface.ecdGetArtmeshPositionsLength(InternalModelId, index);
		}
		public IntPtr GetArtmeshPositionsPtr(int index)
		{
			return NativeInterface.ecdGetArtmeshPositionsPtr(InternalModelId, index);
		}
		public int GetArtmeshIndicesLength(int index)
		{
			return NativeInterface.ecdGetArtmeshIndicesLength(InternalModelId, index);
		}
		public IntPtr GetArtmeshIndicesPtr(int index)
		{
			return NativeInterface.ecdGetArtmeshIndicesPtr(InternalModelId, index);
		}
		public int GetArtmeshUVsLength(int index)
		{
			return NativeInterface.ecdGetArtmeshUVsLength(InternalModelId, index);
		}
		public IntPtr GetArtmeshUVsPtr(int index)
		{
			return NativeInterface.ecdGetArtmeshUVsPtr(InternalModelId, index);
		}
		public Rect GetArtmeshBounds(int index)
		{
			var rect = NativeInterface.ecdGetArtmeshBounds(InternalModelId, index);
			return new Rect(rect.x, rect.y, rect.width, rect.height);
		}
		public int GetArtmeshTextureFileNameLength(byte[] resourceId)
		{
			return NativeInterface.ecdGetArtmeshTextureFileNameLength(InternalModelId, resourceId);
		}
		public void GetArtmeshTextureFileName(byte[] resourceId, byte[] fileName)
		{
			NativeInterface.ecdGetArtmeshTextureFileName(InternalModelId, resourceId, fileName);
		}
		/// <summary>
		/// Example: lossyScale.z 2 and camera distance 10 give a factor of 0.2, so an offset of 0.5
		/// returns 0.9. With no camera, or at zero distance, the result is 1.
		/// </summary>
		public float GetMeshScale(float offset)
		{
			if (_scaleFactor != null) {
				return 1.0f - offset * _scaleFactor.Value;
			}
			return 1.0f;
		}

		float? _scaleFactor;
		/// <summary>
		/// Recomputed on each _draw from the current parent-to-camera distance. It stays null when
		/// no camera is set, which avoids dividing by zero.
		/// </summary>
		void UpdateMeshScaleFactor()
		{
			_scaleFactor = null;
			if (_cameraTransform == null) return;
			var distance = Vector3.Distance(_parentTransform.position, _cameraTransform.position);
			if (distance != 0) {
				_scaleFactor = _parentTransform.lossyScale.z / distance;
			}
		}
		#endregion
		#region Get Bones.
		/// <summary>
		/// Walks the hierarchy depth-first. When a name repeats, the first transform found keeps
		/// it, and the repeated child's whole subtree is skipped.
		/// </summary>
		void getChildBone(UnityEngine.Transform rootTransform)
		{
			for (int i = 0, n = rootTransform.childCount; i < n; i++)
			{
				var child = rootTransform.GetChild (i);
				if (!_fbxBonesUnderRootJoint.ContainsKey(child.name))
				{
					_fbxBonesUnderRootJoint.Add(child.name, child);

					getChildBone(child);
				}
			}
		}


		public void InitializeBones() {


			UnityEngine.Transform rootTransform = configure.RootJoint;
			// Create Root Bone Dictionary.
			this._fbxBonesUnderRootJoint.Add (rootTransform.name, rootTransform);
			getChildBone(rootTransform);

			int numBones = NativeInterface.ecdGetBonesNum (InternalModelId);
			for (int i = 0; i < numBones; i++) {
				// Each byte buffer is sized by the length the native side reports for that name
				// before the name is fetched.
				byte[] outBoneName = new byte[NativeInterface.ecdGetBoneNameLength(InternalModelId, i)];
				int outUpdateMode = (int)TargetFBXBone.BoneUpdateMode.NotIntialized;
				NativeInterface.ecdGetBoneState(InternalModelId, i, outBoneName, ref outUpdateMode);
				string boneName = NativeInterface.GetString (outBoneName);

				byte[] outTargetBoneName = new byte[NativeInterface.ecdGetBoneTargetJointNameLength(InternalModelId, i)];
				NativeInterface.ecdGetBoneTargetJointName(InternalModelId,i,outTargetBoneName);
				string targetBoneName = NativeInterface.GetString (outTargetBoneName);


				// Only bones in Animation mode are tracked. outUpdateMode starts at NotIntialized,
				// which stays if the native call leaves it unset.
				switch (outUpdateMode) {
				case (int)TargetFBXBone.BoneUpdateMode.Animation:
					_targetFBXBoneList.Add (new TargetFBXBone (i, TargetFBXBone.BoneUpdateMode.Animation,
						configure.RootJoint, boneName));
					break;
				}
			}

			SetRootJointMatrix(configure.rootOffset, configure.rootRotation, true);


			NativeInterface.ecdInitializeInformation3D (InternalModelId);
		}

		/// <summary>
		/// Sends each animation bone the root offset's world pose, then the model and root-joint
		/// matrices, then the frame delta, and finally asks the native side to recompute its 3D
		/// data. The last call therefore sees all inputs from this frame.
		/// </summary>
		void _updateBones()
		{
			Transform rootOffset = configure.rootOffset;
			for (int i = 0, n = _targetFBXBoneList.Count; i < n; i++)
			{
				var targetBone = _targetFBXBoneList [i];
				switch (targetBone.UpdateMode) {
				case TargetFBXBone.BoneUpdateMode.Physics:
					break;
				case TargetFBXBone.BoneUpdateMode.Animation:
					if (rootOffset != null) {
						Vector3 position = rootOffset.position;
						// Removes the root joint's rotation as captured at init. If rootOffset
						// still has that rotation, identity is sent.
						Quaternion rotation = rootOffset.rotation * Quaternion.Inverse (targetBone.InitialRotation);

						NativeInterface.ecdSetAnimationBoneTransform (
							InternalModelId, targetBone.Id,
							position.x, position.y, position.z,
							rotation.x, rotation.y, rotation.z, rotation.w
						);
					}
					break;
				default:
					break;
				}
			}

			// Both matrices are refreshed every frame, so moving the parent or root offset is
			// picked up.
			SetModelMatrix(_parentTransform);
			SetRootJointMatrix (configure.rootOffset, configure.rootRotation, false);

			NativeInterface.ecdSetPhysicsElapsedTime (InternalModelId, clockSnapshot.deltaTime);
			NativeInterface.ecdUpdateInformation3D(InternalModelId);
		}

		/// <summary>
		/// Builds localToWorld × X-mirror × rotation, so a point is rotated first, then mirrored on
		/// X, then taken to world space.
		/// </summary>
		private void SetRootJointMatrix(Transform transform, Quaternion rotation, bool inverse)
		{
			// Apply rotation of RootNull (temporary configuration)
			Matrix4x4 m_r = Matrix4x4.TRS(Vector3.zero, rotation, Vector3.one);

			// Changes the direction of the head because the normal direction of the model is different from those of Unity
			var matrix_trans = Matrix4x4.TRS(Vector3.zero,Quaternion.identity,new Vector3(-1f,1f,1f));

			var matrix = transform.localToWorldMatrix * matrix_trans * m_r;

			// Column-major flattening: index = column × 4 + row, so the translation m03, m13 and
			// m23 lands at 12 to 14.
			_rootJointMatrix[0] = matrix.m00;
			_rootJointMatrix[1] = matrix.m10;
			_rootJointMatrix[2] = matrix.m20;
			_rootJointMatrix[3] = matrix.m30;

			_rootJointMatrix[4] = matrix.m01;
			_rootJointMatrix[5] = matrix.m11;
			_rootJointMatrix[6] = matrix.m21;
			_rootJointMatrix[7] = matrix.m31;

			_rootJointMatrix[8] = matrix.m02;
			_rootJointMatrix[9] = matrix.m12;
			_rootJointMatrix[10] = matrix.m22;
			_rootJointMatrix[11] = matrix.m32;

			_rootJointMatrix [12] = matrix.m03;
			_rootJointMatrix [13] = matrix.m13;
			_rootJointMatrix [14] = matrix.m23;
			_rootJointMatrix [15] = matrix.m33;

			NativeInterface.ecdSetNeckJointMatrix (InternalModelId, _rootJointMatrix);
		}

		/// <summary>
		/// Takes world points into the parent's local space and then flips X, matching the mirror
		/// used for the root joint.
		/// </summary>
		private void SetModelMatrix(Transform transform)
		{
			//Set Model Scale
			var matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3 (-1.0f, 1.0f, 1.0f)) * transform.worldToLocalMatrix;

			_modelMatrix [0] = matrix.m00;
			_modelMatrix [1] = matrix.m10;
			_modelMatrix [2] = matrix.m20;
			_modelMatrix [3] = matrix.m30;

			_modelMatrix [4] = matrix.m01;
			_modelMatrix [5] = matrix.m11;
			_modelMatrix [6] = matrix.m21;
			_modelMatrix [7] = matrix.m31;

			_modelMatrix [8] = matrix.m02;
			_modelMatrix [9] = matrix.m12;
			_modelMatrix [10] = matrix.m22;
			_modelMatrix [11] = matrix.m32;

			_modelMatrix [12] = matrix.m03;
			_modelMatrix [13] = matrix.m13;
			_modelMatrix [14] = matrix.m23;
			_modelMatrix [15] = matrix.m33;

			NativeInterface.ecdSetModelMatrix (InternalModelId, _modelMatrix);
		}

		private void ApplyPendingBoneValues()
		{

			_updateBones ();
		}

		internal struct TargetFBXBone
		{
			internal BoneUpdateMode UpdateMode { get; set;}
			internal Transform TargetTransform { get;  set;}
			internal int Id { get; set;}
			internal string targetBoneName { get; set; }

			/// <summary>
			/// All tracked bones are built with configure.RootJoint, so they share one target
			/// transform.
			/// </summary>
			internal TargetFBXBone (int id, BoneUpdateMode updateMode,  Transform targetTransform, string targetBoneName)
			{
				this.UpdateMode = updateMode;
				this.TargetTransform = targetTransform;
				this.Id = id;
				this.targetBoneName = targetBoneName;

				// Captured once here, and later used by _updateBones to express the root offset's
				// rotation relative to this pose.
				this.InitialRotation = this.TargetTransform.rotation;
					
			}
			internal Quaternion InitialRotation{ get; set; }

			internal enum BoneUpdateMode
			{
				Physics = 0,
				Animation = 1,
				Static = 2,
				NotIntialized = -1
			}
		}
		#endregion
		#region Update Methods
		struct ClockData
		{
			public long time;
			public float deltaTime;
		}
		/// <summary>
		/// clock is written every Update, while clockSnapshot is the copy a native update actually
		/// consumes. Threaded mode refreshes the copy only in wakeUpdateThread.
		/// </summary>
		ClockData clock;
		ClockData clockSnapshot;
		public void Update()
		{
			// Milliseconds, truncated: Time.time 1.2345 gives 1234.5, which is stored as 1234.
			clock.time = (long)(Time.time * 1000.0f);
			clock.deltaTime = Time.deltaTime;
			// In threaded mode nothing else happens here. Bones and the native update run later,
			// from wakeUpdateThread and the worker.
			if (!threading) {
				clockSnapshot = clock;
				_updateBones ();
				_update ();
			}
		}

		/// <summary>
		/// Sets the native clock from the snapshot before updating, so the update uses the time
		/// captured for this frame.
		/// </summary>
		void _update()
		{
			// state
			_stopwatchUpdate.Start();

			NativeInterface.ecdSetClock(clockSnapshot.time);
			NativeInterface.ecdUpdate (InternalModelId);

			_stopwatchUpdate.Stop();

		}
		/// <summary>
		/// In threaded mode this blocks until the worker has finished the native update and draw it
		/// was woken for at the end of the previous Draw.
		/// </summary>
		public void Draw( )
		{
			if (threading) {
				doneUpdate.WaitOne();
				_draw();
			} else {
				_nativeDraw ();
				_draw ();
			}
			gatherPerformanceCounter ();

			wakeUpdateThread ();
		}

		void _nativeDraw()
		{
			// draw
			_stopwatchRender.Start();

			NativeInterface.ecdDrawEachLayer(InternalModelId);

			_stopwatchRender.Stop();
		}

		bool[] hasEnableMaskedMesh;
		void _draw()
		{
			// draw
			_stopwatchRender.Start();

			UpdateMeshScaleFactor();

			// First pass: clears the flags, refreshes each mesh's visibility, and lets each
			// enabled mesh write into the flag array.
			for (int i = 0, n = hasEnableMaskedMesh.Length; i < n; ++i) { hasEnableMaskedMesh [i] = false; }
			for (int i = 0, n = _euclidMeshList.Count; i < n; ++i) {
				var mesh = _euclidMeshList[i];
				mesh.UpdateShowing();
				if (mesh.status == EuclidMesh.MeshStatus.Enabled) {
					mesh.GetStencilIds (hasEnableMaskedMesh);
				}
			}

			for (int i = 0, n = _euclidMeshList.Count; i < n; ++i) {
				var mesh = _euclidMeshList[i];
				var status = mesh.status;
				if (status == EuclidMesh.MeshStatus.Discard)
					continue;
				// An UpdateOnly mesh is refreshed only if its index was flagged in the first pass.
				// Otherwise it is skipped like Discard.
				if (status == EuclidMesh.MeshStatus.UpdateOnly) {
					if (!hasEnableMaskedMesh [mesh.MeshIndex])
						continue;
				}
				mesh.UpdateDepth ();
				mesh.UpdatePositions ();
				if (status == EuclidMesh.MeshStatus.Enabled) {
					mesh.EnableStencilRenderer ();
					mesh.UpdateDrawOrder ();
				}
			}

			_stopwatchRender.Stop();
		}
		#endregion

		#region Parameter/Parts Operation
		struct TempParameterKeyValuePair {
			public string name;
			public float value;
		}
		/// <summary>
		/// Parameter writes queued while threaded. There is at most one entry per name, and the
		/// entries are applied and cleared in wakeUpdateThread.
		/// </summary>
		List<TempParameterKeyValuePair> pendingParameter;
		Vector3 pendingEuler;
		/// <summary>
		/// Capacity equals the model's parameter count, so setting each parameter once does not
		/// grow the list.
		/// </summary>
		void ensureParameterTempBuffer() {
			int numParameters = NativeInterface.ecdGetParameterNum (InternalModelId);
			pendingParameter = new List<TempParameterKeyValuePair>();
			pendingParameter.Capacity = numParameters;
		}
		/// <summary>
		/// While threaded, returns the value passed on the previous call and stores the new one. In
		/// direct mode, returns the input unchanged.
		/// </summary>
		public Vector3 AdjustEulerAngle(Vector3 value) {
			if (threading) {
				var ret = pendingEuler;
				pendingEuler = value;
				return ret;
			}
			return value;
		}
		int findPendingIndex(string name) {
			for (int i = 0, n = pendingParameter.Count; i < n; ++i) {
				if (pendingParameter [i].name == name) {
					return i;
				}
			}
			return -1;
		}
		/// <summary>
		/// While threaded, a repeated name overwrites its queued entry, so only the last value per
		/// frame reaches the native model. The name lookup is a linear scan.
		/// </summary>
		public void SetParameterValue(string parameterName, float value)
		{
			if (threading) {
				int index = findPendingIndex (parameterName);
				if (index == -1) {
					pendingParameter.Add (new TempParameterKeyValuePair () {
						name = parameterName, value = value
					});
				} else {
					pendingParameter [index] = new TempParameterKeyValuePair () {
						name = parameterName, value = value
					};
				}
			} else {
				_setParameterValue (parameterName, value);
			}
		}
		private void _setParameterValue(string parameterName, float value) {
			var bytes = NativeInterface.GetBytes (parameterName);
			NativeInterface.ecdSetParameterValue (InternalModelId, bytes, value);
		}
		public float GetParameterValue(string parameterName)
		{

			// A queued value is returned first, so a reader sees its own pending write before the
			// native model has it.
			if (threading) {
				int index = findPendingIndex (parameterName);
				if(index != -1)
					return pendingParameter [index].value;
			}
			var bytes = NativeInterface.GetBytes (parameterName);
			return NativeInterface.ecdGetParameterValue (InternalModelId, bytes);
		}

		/// <summary>
		/// Applies the queue in insertion order, then empties it. This is only reached while
		/// threading, after the queue exists.
		/// </summary>
		void ApplyPendingParameterValues ()
		{
			for (int i = 0, n = pendingParameter.Count; i < n; ++i) {
				_setParameterValue (pendingParameter [i].name, pendingParameter [i].value);
			}

			pendingParameter.Clear ();
		}

		public ParameterInfo[] GetParametersInfo ()
		{
			var numParameters = NativeInterface.ecdGetParameterNum (InternalModelId);
			var resultParameters = new ParameterInfo[numParameters];
			for (int i = 0; i < numParameters; ++i) {
				var bytes = new byte[NativeInterface.ecdGetParameterNameLength(InternalModelId, i)];
				float minimum, maximum, initial;
				NativeInterface.ecdGetParameterInfo(InternalModelId, i, bytes, out initial, out minimum, out maximum);
				resultParameters[i] = new ParameterInfo(NativeInterface.GetString(bytes), minimum, maximum, initial);
			}
			return resultParameters;
		}
		#endregion

		#region Dispose methods
		/// <summary>
		/// The disposed flag makes a second call, such as the finaliser after an explicit Dispose,
		/// do nothing. The worker is stopped and joined before the native model is released.
		/// </summary>
		void Dispose(bool disposing) {
			if (disposed)
				return;

			disposed = true;

			if (workerThread != null) {
				terminateWorker = true;
				workerGoAhead.Set();
				// Waits for the worker to leave its loop, so no native update runs after the release.
				workerThread.Join();
			}

			// terminate nativeModel
			NativeInterface.ecdRelease(InternalModelId);
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Runs only when Dispose was never called, because Dispose suppresses finalisation.
		/// </summary>
		~EuclidModelNative() {
			Dispose(false);
		}

		bool disposed = false;
		#endregion
	}
}
