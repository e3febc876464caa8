using System;
using System.Runtime.InteropServices;

namespace live2d.Euclid.SDKUnity.Native {
internal static partial class NativeInterface
{
	/// <summary>
	/// On iOS, native plugins are statically linked into the app binary, so "__Internal" resolves
	/// entry points from the executable rather than from a separately loaded library.
	/// </summary>
	private const string import = "__Internal";


	/// <summary>
	/// Name getters come in pairs: ask for the byte length first, allocate a buffer of that size,
	/// then pass it to the matching getter to be filled.
	/// </summary>
	[DllImport(import)]
	internal static extern int ecdGetCanvasRootJointNameLengthStatic(IntPtr body);
	[DllImport(import)]
	internal static extern void ecdGetCanvasRootJointNameStatic(IntPtr body, byte[] jointName);

	/// <summary>
	/// Pointer overloads let callers pass stack or pinned memory and skip marshalling a managed
	/// array; the buffer must stay valid for the whole call.
	/// </summary>
	[DllImport(import)]
	internal static extern unsafe void ecdGetCanvasRootJointNameStatic(IntPtr body, byte *jointName);

	[DllImport(import)]
	internal static extern float ecdGetCanvasOffsetXStatic(IntPtr body);

	[DllImport(import)]
	internal static extern float ecdGetCanvasOffsetYStatic(IntPtr body);

	[DllImport(import)]
	internal static extern float ecdGetCanvasOffsetZStatic(IntPtr body);

	[DllImport(import)]
	internal static extern uint ecdGetCanvasHeightStatic(IntPtr body);

	[DllImport(import)]
	internal static extern uint ecdGetCanvasWidthStatic(IntPtr body);

	[DllImport(import)]
	internal static extern float ecdGetCanvasScaleStatic(IntPtr body);

	/// <summary>
	/// The _Info variants take a model id from ecdCreateEuclidModel, while the Static variants take
	/// a body handle from ecdCreateBody.
	/// </summary>
	[DllImport(import)]
	internal static extern int ecdGetCanvasInfo_rootJointNameLength(int id);
	[DllImport(import)]
	internal static extern void ecdGetCanvasInfo_rootJointName(int id, byte[] jointName);

	[DllImport(import)]
	internal static extern unsafe void ecdGetCanvasInfo_rootJointName(int id, byte * jointName);

	/// <summary>
	/// Unlike the Static getters, these return through out parameters, so the caller has to supply
	/// a variable for each value.
	/// </summary>
	[DllImport(import)]
	internal static extern void ecdGetCanvasInfo_offsetX(int id, out float x);

	[DllImport(import)]
	internal static extern void ecdGetCanvasInfo_offsetY(int id, out float y);

	[DllImport(import)]
	internal static extern void ecdGetCanvasInfo_offsetZ(int id, out float z);

	[DllImport(import)]
	internal static extern void ecdGetCanvasInfo_height(int id, out uint height);

	[DllImport(import)]
	internal static extern void ecdGetCanvasInfo_width(int id, out uint width);

	[DllImport(import)]
	internal static extern float ecdGetCanvasInfo_scale(int id);


	// Body
	[DllImport(import)]
	internal static extern IntPtr ecdCreateBody(byte[] buffer, int length);

	/// <summary>
	/// The buffer is only pinned for the length of the call, so if the native side keeps a pointer
	/// to it, the caller has to keep the memory alive.
	/// </summary>
	[DllImport(import)]
	internal static extern unsafe IntPtr ecdCreateBody(byte* buffer, int length);

	/// <summary>
	/// Each handle from ecdCreateBody should be passed here exactly once; using it after this call
	/// reads released native memory.
	/// </summary>
	[DllImport(import)]
	internal static extern void ecdReleaseBody(IntPtr anchor);


	// Model
	[DllImport(import)]
	internal static extern int ecdCreateEuclidModel();

	/// <summary>
	/// A model id has to exist before anything is loaded into it, so ecdCreateEuclidModel comes
	/// first.
	/// </summary>
	[DllImport(import)]
	internal static extern int ecdLoadModel(int id, byte[] buffer, int length);

	[DllImport(import)]
	internal static extern unsafe int ecdLoadModel(int id, byte* buffer, int length);

	[DllImport(import)]
	internal static extern void ecdInitContext(int id);

	[DllImport(import)]
	internal static extern void ecdSetBody(int id, IntPtr body);

	[DllImport(import)]
	internal static extern int ecdDrawEachLayer(int id);

	[DllImport(import)]
	internal static extern int ecdUpdate(int id);

	[DllImport(import)]
	internal static extern int ecdRelease(int id);

	[DllImport(import)]
	internal static extern int ecdReleaseAll();

	/// <summary>
	/// This takes no model id, so the clock it sets is shared by every model.
	/// </summary>
	[DllImport(import)]
	internal static extern void ecdSetClock(long time);


	/// <summary>
	/// The field order and the four 32-bit floats must match the native struct byte for byte,
	/// because it is returned by value from ecdGetArtmeshBounds.
	/// </summary>
	internal struct Rect {
		public float x, y, width, height;
	}


	[DllImport(import)]
	internal static extern int ecdGetArtmeshesNum(int id);

	/// <summary>
	/// Both out lengths size the two buffers passed to ecdGetArtmeshInfo for the same index.
	/// </summary>
	[DllImport(import)]
	internal static extern void ecdGetArtmeshInfoLength(int id, int index,
		out int AMIdNameLength, out int resouceIdLength);

	[DllImport(import)]
	internal static extern void ecdGetArtmeshInfo(int id, int index, byte[] artmeshIdName,
		byte[] ResourceId);

	[DllImport(import)]
	internal static extern unsafe void ecdGetArtmeshInfo(int id, int index, byte *artmeshIdName,
		byte *ResourceId);
	

	[DllImport(import)]
	internal static extern int ecdGetArtmeshSortingOrder(int id, int index);

	[DllImport(import)]
	internal static extern int ecdGetArtmeshNeedToDraw(int id, int index);

	[DllImport(import)]
	internal static extern float ecdGetArtmeshOpacity(int id, int index);

	[DllImport(import)]
	internal static extern float ecdGetArtmeshDepth(int id, int index);

	[DllImport(import)]
	internal static extern int ecdGetArtmeshBlendMode(int internalModelId, int index);

	[DllImport(import)]
	internal static extern float ecdGetArtmeshStencilThreshold(int id, int index);

	[DllImport(import)]
	internal static extern int ecdGetArtmeshStencilNum(int id, int index);

	[DllImport(import)]
	internal static extern int ecdGetArtmeshStencilIdLength(int id, int index, int stencilIndex);

	[DllImport(import)]
	internal static extern void ecdGetArtmeshStencilId(int id, int index, int stencilIndex, byte[] Id);

	[DllImport(import)]
	internal static extern unsafe void ecdGetArtmeshStencilId(int id, int index, int stencilIndex, byte *Id);

	/// <summary>
	/// The returned pointers refer to native memory, so copy the data out before the next update or
	/// release of this model.
	/// </summary>
	[DllImport(import)]
	internal static extern IntPtr ecdGetArtmeshStencilOverlaps(int id, int index);

	/// <summary>
	/// Element counts from the Length calls bound how much may be read from the matching Ptr
	/// result.
	/// </summary>
	[DllImport(import)]
	internal static extern int ecdGetArtmeshPositionsLength(int id, int index);
	
	[DllImport(import)]
	internal static extern IntPtr ecdGetArtmeshPositionsPtr(int id, int index);

	[DllImport(import)]
	internal static extern int ecdGetArtmeshIndicesLength(int id, int index);

	[DllImport(import)]
	internal static extern IntPtr ecdGetArtmeshIndicesPtr(int id, int index);


	[DllImport(import)]
	internal static extern int ecdGetArtmeshUVsLength(int id, int index);

	[DllImport(import)]
	internal static extern IntPtr ecdGetArtmeshUVsPtr(int id, int index);

	[DllImport(import)]
	internal static extern Rect ecdGetArtmeshBounds(int id, int index);


	/// <summary>
	/// resourceId is a byte string of the kind GetNTBS builds, and the same bytes should be passed
	/// to both the length and the name call.
	/// </summary>
	[DllImport(import)]
	internal static extern int ecdGetArtmeshTextureFileNameLength(int id, byte[] resourceId);

	[DllImport(import)]
	internal static extern unsafe int ecdGetArtmeshTextureFileNameLength(int id, byte *resourceId);

	[DllImport(import)]
	internal static extern void ecdGetArtmeshTextureFileName(int id, byte[] resourceId, byte[] fileName);

	[DllImport(import)]
	internal static extern unsafe void ecdGetArtmeshTextureFileName(int id, byte *resourceId, byte *fileName);

		
	// Parameter

	// ---- Static ---- //
	[DllImport(import)]
	internal static extern int ecdGetParameterNumStatic(IntPtr body);
	[DllImport(import)]
	internal static extern int ecdGetParameterNameLengthStatic(IntPtr body, int index);
	[DllImport(import)]
	internal static extern void ecdGetParameterNameStatic(IntPtr body, int index, byte[] name);

	[DllImport(import)]
	internal static extern unsafe void ecdGetParameterNameStatic(IntPtr body, int index, byte *name);

	[DllImport(import)]
	internal static extern float ecdGetParameterDefaultStatic(IntPtr body, int index);
	[DllImport(import)]
	internal static extern float ecdGetParameterMinimumStatic(IntPtr body, int index);
	[DllImport(import)]
	internal static extern float ecdGetParameterMaximumStatic(IntPtr body, int index);

	/// <summary>
	/// name has to be sized from ecdGetParameterNameLengthStatic for the same index.
	/// </summary>
	[DllImport(import)]
	internal static extern void ecdGetParameterInfoStatic(IntPtr body, int parameterIndex, byte[] name,
		out float defaultValue, out float minimumValue, out float maximumValue);

	[DllImport(import)]
	internal static extern unsafe void ecdGetParameterInfoStatic(IntPtr body, int parameterIndex, byte *name,
		out float defaultValue, out float minimumValue, out float maximumValue);


	// ---- Dynamic ---- //
	[DllImport(import)]
	internal static extern int ecdGetParameterNum(int id);

	[DllImport(import)]
	internal static extern int ecdGetParameterNameLength(int id, int index);

	[DllImport(import)]
	internal static extern void ecdGetParameterInfo(int id, int parameterIndex, byte[] name,
		out float defaultValue, out float minimumValue, out float maximumValue);

	[DllImport(import)]
	internal static extern unsafe void ecdGetParameterInfo(int id, int parameterIndex, byte *name,
		out float defaultValue, out float minimumValue, out float maximumValue);

	/// <summary>
	/// Parameters are looked up by their name bytes, not by index.
	/// </summary>
	[DllImport(import)]
	internal static extern float ecdGetParameterValue(int id, byte[] parameterName);

	[DllImport(import)]
	internal static extern unsafe float ecdGetParameterValue(int id, byte *parameterName);

	[DllImport(import)]
	internal static extern int ecdSetParameterValue(int id, byte[] parameterName, float value);

	[DllImport(import)]
	internal static extern unsafe int ecdSetParameterValue(int id, byte *parameterName, float value);

	[DllImport(import)]
	internal static extern int ecdAddParameterValue(int id, byte[] parameterName, float value);

	[DllImport(import)]
	internal static extern unsafe int ecdAddParameterValue(int id, byte *parameterName, float value);

	[DllImport(import)]
	internal static extern int ecdMultParameterValue(int id, byte[] parameterName, float value);

	[DllImport(import)]
	internal static extern unsafe int ecdMultParameterValue(int id, byte *parameterName, float value);


	// Animatable Bones
	[DllImport(import)]
	internal static extern int ecdGetBonesNum(int id);

	[DllImport(import)]
	internal static extern int ecdGetBoneNameLength(int id, int boneIndex);
		
	[DllImport(import)]
	internal static extern int ecdGetBoneTargetJointNameLength(int id, int boneIndex);

	[DllImport(import)]
	internal static extern int ecdGetBoneTargetJointName(int id, int boneIndex, byte[] targetJoint);

	[DllImport(import)]
	internal static extern unsafe int ecdGetBoneTargetJointName(int id, int boneIndex, byte *targetJoint);

	[DllImport(import)]
	internal static extern void ecdGetBoneState(int id, int boneIndex, byte[] name, ref int mode);

	[DllImport(import)]
	internal static extern unsafe void ecdGetBoneState(int id, int boneIndex, byte *name, ref int mode);

	/// <summary>
	/// The rotation is passed as a quaternion in x, y, z, w order.
	/// </summary>
	[DllImport(import)]
	internal static extern void ecdSetAnimationBoneTransform(
			int id,
			int boneIndex,
			float x, float y, float z,
			float rx, float ry, float rz, float rw
	);


	// Neck
	[DllImport(import)]
	internal static extern void ecdSetNeckJointMatrix(int id, float[] matrix44);
	
	[DllImport(import)]
	internal static extern unsafe void ecdSetNeckJointMatrix(int id, float *matrix44);


	// Model
	[DllImport(import)]
	internal static extern void ecdSetModelMatrix(int id, float[] matrix44);

	[DllImport(import)]
	internal static extern unsafe void ecdSetModelMatrix(int id, float *matrix44);


	// Information3D
	[DllImport(import)]
	internal static extern void ecdInitializeInformation3D(int id);
	
	[DllImport(import)]
	internal static extern void ecdUpdateInformation3D(int id);

	/// <summary>
	/// elapsedTime drives physics for this model only, separately from the shared clock set by
	/// ecdSetClock.
	/// </summary>
	[DllImport(import)]
	internal static extern void ecdSetPhysicsElapsedTime(int id, float elapsedTime);


	/// <summary>
	/// initPos and updatedPos are filled by native code, so the caller allocates them.
	/// </summary>
	[DllImport(import)]
	internal static extern void ecdDebugGetInformation3DStates(int id, int boneIndex, float[] initPos, float[] updatedPos);

	[DllImport(import)]
	internal static extern void ecdDebugGetProjectedPosition(int id, int boneIndex, float[] pos);

	[DllImport(import)]
	internal static extern void ecdDebugGetProjectedInitialPosition(int id, int boneIndex, float[] pos);
}
}
