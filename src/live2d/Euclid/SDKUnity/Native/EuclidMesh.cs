/*
 * Wraps one drawable part of a native model as a Unity mesh object and keeps it in step with the
 * native runtime each frame. The constructor reads ids, blend mode and stencil threshold.
 * Initialize sizes managed buffers from native pointers, fills the mesh and spawns a renderer from
 * a disabled template. InitializeStencilMesh then adds a base mask and one mask renderer per
 * masking part. SetupMainMaterial must run on the mask parts before SetupStencilMaterial, which
 * reads their textures. Each frame, UpdateDepth feeds UpdatePositions, UpdateShowing and
 * EnableStencilRenderer decide visibility through the shared status, and UpdateDrawOrder layers
 * the masks beneath the content.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace live2d.Euclid.SDKUnity.Native
{
    internal class EuclidMesh
    {
        internal readonly EuclidModelConfig configure;
        public readonly int MeshIndex;
        public readonly string IdName;
        public readonly string ResourceId;
        public readonly MaterialManager.BlendMode BlendingMode;
        public readonly float StencilThreshold;
        private readonly EuclidModelNative _nativeModel;
        private MeshRenderer _meshRenderer;
        private GameObject _euclidModelObject;
        /// <summary>
        /// Null until InitializeStencilMesh finds at least one mask; HasStencil and every stencil
        /// method test this.
        /// </summary>
        private List<StencilInfo> _stencilList;
        /// <summary>
        /// Clone of this part's own object, drawn with the clipping base material two sorting steps
        /// below the content.
        /// </summary>
        private MeshRenderer _stencilBaseMeshRenderer;
        /// <summary>
        /// Config scale applied as localScale to this object and its mask objects; UpdatePositions
        /// divides the depth offset by it so the z offset comes out at the intended size after
        /// scaling.
        /// </summary>
        private readonly float _localScale;
        /// <summary>
        /// White with alpha starting at 0, so the first opacity read of 0.001 or more always pushes
        /// a color to the property block.
        /// </summary>
        private Color _Color;
        private static readonly int materialColor = Shader.PropertyToID("_Color");
        private static readonly int isRightEye = Shader.PropertyToID("_RightEye");
        private static readonly int stencilAlphaThreshold = Shader.PropertyToID("_AlphaThreshold");
        private static readonly int stencilRef1 = Shader.PropertyToID("_StencilRef1");
        private static readonly int stencilRef2 = Shader.PropertyToID("_StencilRef2");
        /// <summary>
        /// Pairs a mask renderer with the part whose mesh it draws; EnableStencilRenderer reads
        /// that part's status and bounds.
        /// </summary>
        private struct StencilInfo
        {
            public readonly MeshRenderer renderer;
            public readonly EuclidMesh mesh;
            public StencilInfo(MeshRenderer renderer, EuclidMesh mesh)
            {
                this.renderer = renderer;
                this.mesh = mesh;
            }
        }

        /// <summary>
        /// Native index pointer with a 16-bit copy buffer and an int array, since Mesh.triangles
        /// takes ints.
        /// </summary>
        private IntPtr _indicesPtr;
        private int[] _indices;
        private short[] _indicesBuffer;

        /// <summary>
        /// Native positions hold two floats per vertex, so the Vector3 array is half the float
        /// count.
        /// </summary>
        private IntPtr _positionsPtr;
        private Vector3[] _positions;
        private float[] _positionsBuffer;

        private IntPtr _uvsPtr;
        private Vector2[] _uvs;
        private float[] _uvsBuffer;


        private readonly Mesh _mesh = new Mesh();
        private readonly MaterialPropertyBlock propBlock = new MaterialPropertyBlock();
        /// <summary>
        /// Raw depth set by UpdateDepth; zero until then, which mapDistance passes through
        /// unchanged.
        /// </summary>
        public float LengthToCameraOffset { get; private set; }
        /// <summary>
        /// The Guid constructor throws on a string not in GUID format; the empty GUID counts as no
        /// resource.
        /// </summary>
        public bool HasValidResourceId { get { return !Guid.Empty.Equals(new Guid(ResourceId)); } }
        public bool HasValidTexture { get { return _meshRenderer.sharedMaterial.mainTexture != null; } }
        public MeshStatus status { get; private set; }
        public Rect MeshBounds { get; private set; }

        /// <summary>
        /// Discard means hidden or masked out. UpdateOnly means native wants it drawn but opacity
        /// is under 0.001, so it stays hidden yet still counts as a live mask for other parts.
        /// Enabled means drawn.
        /// </summary>
        public enum MeshStatus
        {
            Discard = 0,
            UpdateOnly = 1,
            Enabled = 2
        }

        public EuclidMesh(int index, EuclidModelNative nativeModel)
        {
            this.configure = nativeModel.configure;
            MeshIndex = index;
            _nativeModel = nativeModel;

            _localScale = configure.EuclidMeshScale;

            int meshIdLength = 0;
            int texIdLength = 0;
            // Two-step read: the lengths come first to size the byte arrays that GetArtmeshInfo
            // fills.
            _nativeModel.GetArtmeshInfoLength(MeshIndex, out meshIdLength, out texIdLength);

            byte[] meshId = new byte[meshIdLength];
            byte[] texId = new byte[texIdLength];
            _nativeModel.GetArtmeshInfo(MeshIndex, meshId, texId);
            this.IdName = NativeInterface.GetString(meshId);
            this.ResourceId = NativeInterface.GetString(texId);

            this.BlendingMode = (MaterialManager.BlendMode)_nativeModel.GetArtmeshBlendMode(MeshIndex);
            this.StencilThreshold = _nativeModel.GetArtmeshStencilThreshold(MeshIndex);

            this._Color = new Color(1, 1, 1, 0);

            _mesh.MarkDynamic();
            _mesh.name = IdName;
        }

        /// <summary>
        /// The renderer starts disabled with shadows off; Initialize enables its clone, while mask
        /// clones stay disabled until EnableStencilRenderer turns them on.
        /// </summary>
        public static GameObject CreateTemplateObject()
        {
            GameObject template = new GameObject();
            template.AddComponent<MeshFilter>();
            MeshRenderer templateRenderer = template.AddComponent<MeshRenderer>();
            templateRenderer.enabled = false;
            templateRenderer.shadowCastingMode = ShadowCastingMode.Off;
            templateRenderer.receiveShadows = false;
            return template;
        }

        /// <summary>
        /// Buffers must be allocated before the Update calls, which copy into them using the
        /// arrays' lengths. The eye flag and threshold go into the property block, which
        /// InitializeStencilMesh later reuses for the mask renderers.
        /// </summary>
        public void Initialize(bool isRight, GameObject template)
        {
            AllocatePositionsBuffers();
            AllocateUVsBuffers();
            AllocateIndicesBuffers();

            UpdatePositions();
            UpdateUvs();
            UpdateIndices();

            _euclidModelObject = GameObject.Instantiate(template, _nativeModel.transform);
            _euclidModelObject.name = _mesh.name;
            _euclidModelObject.GetComponent<MeshFilter>().sharedMesh = _mesh;
            _meshRenderer = _euclidModelObject.GetComponent<MeshRenderer>();
            _meshRenderer.enabled = true;

            this.status = MeshStatus.Enabled;

            _euclidModelObject.transform.localScale = Vector3.one * _localScale;

            propBlock.SetFloat(isRightEye, isRight ? 1 : 0); // 0:left 1:right
            propBlock.SetFloat(stencilAlphaThreshold, this.StencilThreshold);
            _meshRenderer.SetPropertyBlock(propBlock);
        }

        public bool HasStencil()
        {
            return _stencilList != null;
        }

        /// <summary>
        /// Valid only once HasStencil is true, since the base renderer is created in
        /// InitializeStencilMesh.
        /// </summary>
        public bool IsStencilEnable()
        {
            return _stencilBaseMeshRenderer.enabled;
        }

        /// <summary>
        /// Sets true at the MeshIndex of every part that masks this one, and the array must be
        /// longer than the largest index. Other entries are left untouched, so callers can
        /// accumulate across parts.
        /// </summary>
        public void GetStencilIds(bool[] stencilIds)
        {
            if (!HasStencil())
            {
                return;
            }
            for (int i = 0, size = _stencilList.Count; i < size; ++i)
            {
                StencilInfo info = _stencilList[i];
                stencilIds[info.mesh.MeshIndex] = true;
            }
        }

        /// <summary>
        /// Must run after Initialize, since the base mask clones this part's object, renderer and
        /// shared mesh. Mask parts are found by IdName in the given list. Each mask's mesh is drawn
        /// through a new object at this part's scale, so it follows the mask part's vertices
        /// without copying them.
        /// </summary>
        public void InitializeStencilMesh(List<EuclidMesh> euclidMeshList, GameObject template)
        {
            int numStencil = _nativeModel.GetArtmeshStencilNum(MeshIndex);
            if (numStencil == 0)
            {
                return;
            }

            _stencilList = new List<StencilInfo>();
            _stencilList.Capacity = numStencil;

            Transform parent = _nativeModel.transform;
            GameObject baseMeshObject = GameObject.Instantiate(_euclidModelObject, parent);
            baseMeshObject.hideFlags = HideFlags.DontSave;
            baseMeshObject.name = "BaseMask:" + _mesh.name;
            _stencilBaseMeshRenderer = baseMeshObject.GetComponent<MeshRenderer>();
            _stencilBaseMeshRenderer.SetPropertyBlock(propBlock);
            _stencilBaseMeshRenderer.sortingOrder = _meshRenderer.sortingOrder - 2;

            for (int i = 0; i < numStencil; ++i)
            {
                byte[] id = new byte[_nativeModel.GetArtmeshStencilIdLength(MeshIndex, i)];
                _nativeModel.GetArtmeshStencilId(MeshIndex, i, id);
                string meshId = NativeInterface.GetString(id);
                EuclidMesh mesh = euclidMeshList.Find(q => q.IdName == meshId);
                
                GameObject stencilMeshObject = GameObject.Instantiate(template, parent);
                stencilMeshObject.hideFlags = HideFlags.DontSave;
                stencilMeshObject.name = "Mask:" + mesh.IdName + " of " + _mesh.name;
                stencilMeshObject.transform.localScale = _euclidModelObject.transform.localScale;
                stencilMeshObject.GetComponent<MeshFilter>().sharedMesh = mesh._mesh;

                MeshRenderer renderer = stencilMeshObject.GetComponent<MeshRenderer>();
                renderer.SetPropertyBlock(propBlock);
                renderer.sortingOrder = _meshRenderer.sortingOrder - 1;
                _stencilList.Add(new StencilInfo(renderer, mesh));
            }
        }

        private void AllocateIndicesBuffers()
        {
            int indicesLength = _nativeModel.GetArtmeshIndicesLength(MeshIndex);
            _indicesPtr = _nativeModel.GetArtmeshIndicesPtr(MeshIndex);
            _indices = new int[indicesLength];
            _indicesBuffer = new short[indicesLength];
        }

        private void AllocatePositionsBuffers()
        {
            int positionsLength = _nativeModel.GetArtmeshPositionsLength(MeshIndex);
            _positionsPtr = _nativeModel.GetArtmeshPositionsPtr(MeshIndex);
            _positions = new Vector3[positionsLength / 2];
            _positionsBuffer = new float[positionsLength];
        }

        private void AllocateUVsBuffers()
        {
            int uvsLength = _nativeModel.GetArtmeshUVsLength(MeshIndex);
            _uvsPtr = _nativeModel.GetArtmeshUVsPtr(MeshIndex);
            _uvs = new Vector2[uvsLength / 2];
            _uvsBuffer = new float[uvsLength];
        }

        /// <summary>
        /// Native V is negated, so a native (0.25, 0.75) becomes (0.25, -0.75) in the mesh.
        /// </summary>
        private void UpdateUvs()
        {
            Marshal.Copy(_uvsPtr, _uvsBuffer, 0, _uvsBuffer.Length);
            for (int i = 0, size = _uvs.Length; i < size; ++i)
            {
                _uvs[i].Set(_uvsBuffer[i * 2], -_uvsBuffer[i * 2 + 1]);
            }
            _mesh.uv = _uvs;
        }

        /// <summary>
        /// Widens each 16-bit native index to int before assigning the triangles.
        /// </summary>
        private void UpdateIndices()
        {
            Marshal.Copy(_indicesPtr, _indicesBuffer, 0, _indicesBuffer.Length);
            for (int i = 0, size = _indicesBuffer.Length; i < size; ++i)
            {
                _indices[i] = _indicesBuffer[i];
            }            
            _mesh.triangles = _indices;
        }

        /// <summary>
        /// Maps raw depth linearly or squared between lowerBound and upperBound, mirrored for
        /// negatives. With lower 0.1 and upper 1.1, linear 0.5 gives 0.6 and square gives 0.35. An
        /// input of -0.5 gives -0.6, since the bounds and the distance are negated before the same
        /// formula. Zero returns 0, not lowerBound.
        /// </summary>
        private float mapDistance(float distance)
        {
            if (distance == 0)
            {
                return distance;
            }
            EuclidModelConfig.DistanceMap conf = configure.DistanceMapping;
            if (distance < 0)
            {
                conf.lowerBound *= -1;
                conf.upperBound *= -1;
                distance *= -1;
            }
            if(conf.method == EuclidModelConfig.DistanceMap.Method.Square)
            {
                distance *= distance;
            }
            return (conf.upperBound - conf.lowerBound) * distance + conf.lowerBound;
        }

        /// <summary>
        /// Reads LengthToCameraOffset, so call UpdateDepth first to use this frame's depth.
        /// </summary>
        public void UpdatePositions()
        {
            Marshal.Copy(_positionsPtr, _positionsBuffer, 0, _positionsBuffer.Length);
            MeshBounds = _nativeModel.GetArtmeshBounds(MeshIndex);
            float zOffset = mapDistance(LengthToCameraOffset);
            Vector3 newCenter = configure.CenterPosition; // copy struct!
            newCenter.z += zOffset / this._localScale; //cm2m
            float meshScale = _nativeModel.GetMeshScale(zOffset);

            for (int i = 0, size = _positions.Length; i < size; ++i)
            {
                // Subtracting from the center flips both axes; with center x 0 and scale 1, native
                // x 2 lands at -2. Every vertex shares the one z.
                _positions[i].x = (newCenter.x - _positionsBuffer[2 * i]) * meshScale;
                _positions[i].y = (newCenter.y - _positionsBuffer[2 * i + 1]) * meshScale;
                _positions[i].z = newCenter.z;
            }

            _mesh.vertices = _positions;
            // Bounds are set by hand from the native rectangle, with the same flip and scale as
            // the vertices and zero depth.
            _mesh.bounds = new Bounds(
                new Vector3((newCenter.x - MeshBounds.center.x) * meshScale, (newCenter.y - MeshBounds.center.y) * meshScale, newCenter.z),
                new Vector3(MeshBounds.width * meshScale, MeshBounds.height * meshScale));
        }

        /// <summary>
        /// The early return compares against the content renderer only, so mask orders change only
        /// when the content order does. The base mask sits at order-2, masks at order-1 and content
        /// at order: for example 10 gives 8, 9 and 10.
        /// </summary>
        public void UpdateDrawOrder()
        {
            int sortingOrder = _nativeModel.GetArtmeshSortingOrder(MeshIndex);
            if (_meshRenderer.sortingOrder == sortingOrder)
            {
                return;
            }

            if (this.HasStencil())
            {
                _stencilBaseMeshRenderer.sortingOrder = sortingOrder - 2;
                for (int i = 0, size = _stencilList.Count; i < size; ++i)
                {
                    _stencilList[i].renderer.sortingOrder = sortingOrder - 1;
                }
            }

            _meshRenderer.sortingOrder = sortingOrder;
        }

        /// <summary>
        /// Returns false below 0.001 without touching the color; otherwise pushes the new alpha
        /// only when it changed.
        /// </summary>
        public bool UpdateOpacity()
        {
            float value = _nativeModel.GetArtmeshOpacity(MeshIndex);
            // 透明ならメッシュの表示をやめる
            if (value < 0.001f)
            {
                return false;
            }

            if (value != _Color.a)
            {
                _Color.a = value;
                propBlock.SetColor(materialColor, _Color);
                _meshRenderer.SetPropertyBlock(propBlock);
            }

            return true;
        }

        public void UpdateDepth()
        {
            this.LengthToCameraOffset = _nativeModel.GetArtmeshDepth(MeshIndex);
        }

        /// <summary>
        /// Returns early only when status is already Enabled or Discard as asked, so UpdateOnly
        /// proceeds either way. Disabling also hides the base mask and all mask renderers;
        /// enabling leaves them to EnableStencilRenderer.
        /// </summary>
        private void EnableRenderer(bool enable)
        {
            if(((enable) ? MeshStatus.Enabled : MeshStatus.Discard) == status) // already what you want
            {
                return;
            }
            status = (enable) ? MeshStatus.Enabled : MeshStatus.Discard;
            
            _meshRenderer.enabled = enable;
            
            // なぜマスクを持っているメッシュをdisableにしたのにステンシルバッファに干渉する可能性があるの？
            if (!enable && this.HasStencil())
            {
                for (int i = 0, size = _stencilList.Count; i < size; ++i)
                {
                    _stencilList[i].renderer.enabled = false;
                }
                _stencilBaseMeshRenderer.enabled = false;
            }
        }

        /// <summary>
        /// A mask renderer is on when its part is not Discard and its bounds overlap this part's.
        /// If none qualify, the base mask and the content are hidden and status drops to Discard,
        /// so this should run after UpdateShowing has settled every part's status.
        /// </summary>
        public void EnableStencilRenderer()
        {
            if (!HasStencil())
            {
                return;
            }

            bool isStencilEmpty = true;
            for (int i = 0, size = _stencilList.Count; i < size; ++i)
            {
                StencilInfo info = _stencilList[i];
                bool enable = info.mesh.status != MeshStatus.Discard;
                enable &= MeshBounds.Overlaps(info.mesh.MeshBounds);
                info.renderer.enabled = enable;
                isStencilEmpty &= !enable;
            }

            _stencilBaseMeshRenderer.enabled = !isStencilEmpty;
            if (isStencilEmpty)
            {
                status = MeshStatus.Discard;
                _meshRenderer.enabled = false;
            }
        }

        /// <summary>
        /// UpdateOpacity is called only when native asks to draw. A part that is drawn but
        /// transparent ends as UpdateOnly: EnableRenderer sets Discard, then this step raises it.
        /// </summary>
        public void UpdateShowing()
        {
            bool newEnable = _nativeModel.GetArtmeshNeedToDraw(MeshIndex) != 0;
            EnableRenderer(newEnable && UpdateOpacity());
            if(newEnable && status == MeshStatus.Discard)
            {
                status = MeshStatus.UpdateOnly;
            }
        }

        /// <summary>
        /// Strips only a trailing lowercase ".png": "face.png" becomes "face", while "face.PNG" is
        /// unchanged.
        /// </summary>
        private string NormalizeTextureName(string fileName)
        {
            if (fileName.EndsWith(".png"))
            {
                return fileName.Remove(fileName.Length - 4);
            }
            return fileName;
        }

        /// <summary>
        /// Must follow InitializeStencilMesh, because HasStencil picks the Content stencil mode. A
        /// texture name length of zero or less leaves the material unset. The ref is set on the
        /// shared material, so every renderer using it sees the same value; with InternalModelId 3
        /// the content ref is 8.
        /// </summary>
        public void SetupMainMaterial()
        {
            if (!HasValidResourceId)
            {
                Debug.LogError("[Live2D Euclid] Model has no valid texture resource ID.");
                return;
            }
            byte[] resourceId = NativeInterface.GetBytes(this.ResourceId);

            int textureNameLength = _nativeModel.GetArtmeshTextureFileNameLength(resourceId);
            if (textureNameLength <= 0)
            {
                return;
            }

            byte[] fileNameBuffer = new byte[textureNameLength];
            _nativeModel.GetArtmeshTextureFileName(resourceId, fileNameBuffer);
            string fileName = this.NormalizeTextureName(NativeInterface.GetString(fileNameBuffer));

            EuclidBody body = this.configure.euclidBody;
            MaterialManager.StencilMode stencilMode = this.HasStencil() ? MaterialManager.StencilMode.Content : MaterialManager.StencilMode.None;
            _meshRenderer.sharedMaterial = body.GetMaterial(fileName, stencilMode, this.BlendingMode);
            int model2XStencilId = _nativeModel.InternalModelId * 2 + 2; // 1:baseMask 2:normalMask
            _meshRenderer.sharedMaterial.SetInt(stencilRef2, model2XStencilId);
        }

        /// <summary>
        /// Reads each mask part's main texture, so SetupMainMaterial must have run on those parts
        /// first. With InternalModelId 3, the base mask and all masks use ref 7 against the
        /// content's 8.
        /// </summary>
        public void SetupStencilMaterial()
        {
            if (!HasStencil())
            {
                return;
            }

            EuclidBody body = this.configure.euclidBody;
            _stencilBaseMeshRenderer.sharedMaterial = body.GetClippingBaseMaterial();
            int modelXStencilId = _nativeModel.InternalModelId * 2 + 1; // 1:baseMask 2:normalMask
            _stencilBaseMeshRenderer.sharedMaterial.SetInt(stencilRef1, modelXStencilId);

            for (int i = 0, size = _stencilList.Count; i < size; ++i)
            {
                Texture tex = _stencilList[i].mesh._meshRenderer.sharedMaterial.mainTexture;
                _stencilList[i].renderer.sharedMaterial = body.GetMaterial(tex.name, MaterialManager.StencilMode.Mask, MaterialManager.BlendMode.None);
                _stencilList[i].renderer.sharedMaterial.SetInt(stencilRef1, modelXStencilId);
            }
        }
    }
}
