/*
 * Renders an animation whose frames list instances, each either a texture-atlas cell drawn as a
 * quad or an attach point hosting a child attachable, and plays it through an AnimationController.
 * An Init overload resolves the atlas and anim info, then InitInternal builds an identity swap
 * table and per-cell UV rectangles. Update advances the children's animations and then this one's,
 * and Draw rebuilds the Unity mesh only when this object or an attached child is dirty. The
 * recursive Draw(int, ref MeshInfo) appends quads to a shared MeshInfo and closes the current
 * triangle batch as a submesh before each child draws. Attach-point paths are slash-separated,
 * resolved one segment per object and forwarded down to children.
 */
using System;
using System.Collections.Generic;
using BelmeZa.CommonInterface;
using BelmeZa.Extension;
using BelmeZa.Logging;
using UnityEngine;

namespace BelmeZa
{
	public class MultiSprite : AbstractMultiSpriteAttachable, IAnimationPlayable
	{
		//------------------
		// Private Attributes
		private const short INVISIBLE_CELL = short.MaxValue;

		/// <summary>
		/// Shared by all instances and filled lazily by GetConfig.
		/// </summary>
		private static MultiSpriteConfig s_Config = null;

		/// <summary>
		/// Base path that GetAnimRData combines with an animation name; it stays empty when Init
		/// gets an AnimInfo with no path.
		/// </summary>
		private string m_AnimPath = string.Empty;
		
		private TextureAtlas m_TextureAtlas = null;
		private AnimInfo m_AnimInfo = null;
		/// <summary>
		/// Recreated by every LoadAnim, so it always belongs to the current m_AnimInfo.
		/// </summary>
		private AnimationController m_AnimController = null;
		private MeshRenderer m_MeshRenderer = null;
		private Mesh m_Mesh = null;
		
		/// <summary>
		/// Kept here so that a controller created later by LoadAnim starts with the last value
		/// given to SetAnimTimeScale.
		/// </summary>
		private float m_AnimTimeScale = 1;
		
		/// <summary>
		/// Index into m_AnimInfo.m_MatrixAnimationFrameVec of the frame Draw renders; in this class
		/// it changes only through SetFrame.
		/// </summary>
		private ushort m_FrameIndex;
		
		/// <summary>
		/// Maps a cell index from the frame data to the atlas cell actually drawn, or to
		/// INVISIBLE_CELL; its length equals the atlas cell count.
		/// </summary>
		private List<short> m_SwapTable = null;
		
		/// <summary>
		/// Four floats per atlas cell, starting at 4 * cellIndex: left u, top v, width and height,
		/// all normalized by PrepareUVs.
		/// </summary>
		private float[] m_PreCalcBoundary = null;

		/// <summary>
		/// One slot per attach point of the current anim info, indexed by attach point index; a
		/// null slot holds nothing.
		/// </summary>
		private AbstractMultiSpriteAttachable[] m_AttachDisplayObject = null;

		/// <summary>
		/// Scratch buffers reused on every Draw so a frame does not allocate new lists.
		/// </summary>
		private OptiList<Quad> m_Quads = new OptiList<Quad>();
		private MeshInfo m_MeshVertexInfo = new MeshInfo();
		private OptiList<int> m_Triangles = new OptiList<int>();
		/// <summary>
		/// Column-major 3x3 affine matrix: slots 0,1 and 3,4 hold the linear part, 6,7 the
		/// translation, and 2,5,8 the fixed row 0,0,1.
		/// </summary>
		private float[] m_SymbolMatrix = new float[9];
		/// <summary>
		/// Starts true so the first Draw builds the mesh.
		/// </summary>
		private bool m_Dirty = true;
		
		// Variable to store the sprite's playing rdata
		// To be returned in CurrentRData
		private RData m_PlayingAnimRData = null;

		/// <summary>
		/// Opaque white means "not set" for both colors, as IsColorUserSet tests; an override color
		/// wins over the parent frame color.
		/// </summary>
		private Color32 m_ParentFrameColorEffect = Color.white;
		private Color32 m_OverrideColorEffect = Color.white;

		//------------------
		private static TaggedLogger m_Logger = TaggedLogger.Get(typeof (MultiSprite).ToString());
		/// <summary>
		/// Lets code outside this class force or clear a rebuild; Draw checks it through
		/// ValidateIsDirty.
		/// </summary>
		internal bool IsDirty
		{
			get
			{
				return m_Dirty;
			}
			set
			{
				m_Dirty = value;	
			}
		}
		/// <summary>
		/// Becomes true once an Init overload has stored an atlas and anim info; Destroy makes it
		/// false again.
		/// </summary>
		public bool IsInit
		{
			get
			{
				return m_TextureAtlas != null && m_AnimInfo != null;
			}
		}

		/// <summary>
		/// Set only by the RData Init overloads and Play(RData); Play(AnimInfo) leaves the old
		/// value.
		/// </summary>
		public RData CurrentAnimRData
		{
			get { return m_PlayingAnimRData; }
		}

		//--------------------------------------------------------------------
		// Static methods
		internal static MultiSpriteConfig GetConfig()
		{
			// Loads the config on first use and caches it. If loading fails, the error is logged,
			// null is returned, and the next call tries the load again.
			if (s_Config == null)
			{
				s_Config = IglooPath.LoadResource<MultiSpriteConfig>(IglooPath.MULTISPRITE_CONFIG);

				if (s_Config == null)
				{
					m_Logger.LogFormat(LogType.Error, "MultiSprite config not found. The config should be at '{0}'.",
						IglooPath.MULTISPRITE_CONFIG.ProjectRelative());
				}
			}
			return s_Config;
		}
		internal static Shader GetDefaultShader()
		{
			// Reads the default shader from the shared config.
			MultiSpriteConfig config = GetConfig();
			return config.m_DefaultShader;
		}
		public static bool UseMultiSpriteResolution()
		{
			var config = GetConfig();
			// True only when the config enables screen resolution and a ResolutionIglooConfig
			// instance exists.
			return config.m_UseScreenResolution && ResolutionIglooConfig.Instance != null;
		}
		//--------------------------------------------------------------------
		// Public methods
		public void Init(MeshRenderer aMeshRenderer, Mesh aMesh, RData aAtlasRData, RData aTextureRData, RData aAnimRData)
		{
			// GetAnimInfo writes the resolved anim RData into m_PlayingAnimRData, and its path
			// becomes m_AnimPath, so later Play calls by animation name can build RData for other
			// animations under that path.
			var textureAtlas = TextureAtlasManager.Instance.GetTextureAtlas(aAtlasRData, aTextureRData, false);
			var animInfo = AnimInfoManager.Instance.GetAnimInfo(aAnimRData, out m_PlayingAnimRData);

			InitInternal(aMeshRenderer, aMesh, textureAtlas, m_PlayingAnimRData.path, animInfo);
		}

		/// <summary>
		/// Same as the overload above, but takes an already built atlas, which still goes through
		/// TextureAtlasManager.
		/// </summary>
		public void Init(MeshRenderer aMeshRenderer, Mesh aMesh, TextureAtlas aTextureAtlas, RData aAnimRData)
		{
			var textureAtlas = TextureAtlasManager.Instance.GetTextureAtlas(aTextureAtlas, false);
			var animInfo = AnimInfoManager.Instance.GetAnimInfo(aAnimRData, out m_PlayingAnimRData);

			InitInternal(aMeshRenderer, aMesh, textureAtlas, m_PlayingAnimRData.path, animInfo);
		}

		/// <summary>
		/// Passes an empty anim path, so Play by animation name will log an error and pass on a
		/// null RData.
		/// </summary>
		public void Init(MeshRenderer aMeshRenderer, Mesh aMesh, TextureAtlas aTextureAtlas, AnimInfo aAnimInfo)
		{
			var textureAtlas = TextureAtlasManager.Instance.GetTextureAtlas(aTextureAtlas, false);
			InitInternal(aMeshRenderer, aMesh, textureAtlas, string.Empty, aAnimInfo);
		}

		/// <summary>
		/// Lets a caller that supplies its own AnimInfo still enable Play by animation name through
		/// aAnimPath.
		/// </summary>
		public void Init(MeshRenderer aMeshRenderer, Mesh aMesh, TextureAtlas aTextureAtlas, string aAnimPath, AnimInfo aAnimInfo)
		{
			var textureAtlas = TextureAtlasManager.Instance.GetTextureAtlas(aTextureAtlas, false);
			InitInternal(aMeshRenderer, aMesh, textureAtlas, aAnimPath, aAnimInfo);
		}
		
		//--------------------------------------------------------------------
		// Private methods
		private void InitInternal(MeshRenderer aMeshRenderer, Mesh aMesh, TextureAtlas aTextureAtlas, string aAnimPath, AnimInfo aAnimInfo)
		{
			// The order matters: LoadTexture must come before InitSwapSymbols and PrepareUVs,
			// which both read the atlas cell count.
			m_MeshRenderer = aMeshRenderer;
			m_Mesh = aMesh;
			m_AnimPath = aAnimPath;

			LoadTexture(aTextureAtlas);
			LoadAnim(aAnimInfo);

			InitSwapSymbols();
			PrepareUVs();
		}
		//--------------------------------------------------------------------
		// Destroy method
		//--------------------------------------------------------------------
		public override void Destroy()
		{
			// Attached children are destroyed first; then the anim info and atlas are handed back
			// to their managers and the references cleared.
			if (m_AttachDisplayObject != null)
			{
				for (int i = 0; i < m_AttachDisplayObject.Length; ++i)
				{
					if (m_AttachDisplayObject[i] != null)
					{
						m_AttachDisplayObject[i].Destroy();
					}
				}
				m_AttachDisplayObject = null;
			}
			
			UnloadAnim();
			UnloadTexture();		
		}

		private void LoadTexture(TextureAtlas aTextureAtlas)
		{
			// Only stores the atlas; UnloadTexture gives it back through
			// TextureAtlasManager.ReleaseTextureAtlas.
			m_TextureAtlas = aTextureAtlas;
		}

		private void UnloadTexture()
		{
			TextureAtlasManager.Instance.ReleaseTextureAtlas(m_TextureAtlas);
			m_TextureAtlas = null;
		}

		private void LoadAnim(AnimInfo aAnimInfo)
		{
			// The transfer must run before UnloadAnim, because it reads the old m_AnimInfo to
			// match attach-point names, and UnloadAnim sets it to null. The new controller gets
			// the stored time scale.
			var pAttachDisplayObject = TransferMultiSpriteAttachables(aAnimInfo);
			UnloadAnim();
			
			m_AnimInfo = aAnimInfo;
			m_AnimController = new AnimationController(this, m_AnimInfo, m_AnimTimeScale);
			m_AttachDisplayObject = pAttachDisplayObject;
		}

		private void UnloadAnim()
		{
			// Only the anim info is released; m_AnimController keeps its reference.
			AnimInfoManager.Instance.ReleaseAnimInfo(m_AnimInfo);
			m_AnimInfo = null;
		}

		private AbstractMultiSpriteAttachable[] TransferMultiSpriteAttachables(AnimInfo aAnimInfo)
		{
			// The new slot array is sized to the new animation's attach points. A child whose
			// attach-point name also exists in the old animation moves to its new index. Its old
			// slot is nulled so the loop below does not destroy it, and every unmatched child is
			// destroyed. Example: old points [hand, head] hold A and B, the new points are [head],
			// so the result is [B] and A is destroyed. With no previous array, the result is all
			// nulls.
			var pAttachDisplayObject = new AbstractMultiSpriteAttachable[aAnimInfo.m_AttachPointIndex.Count];

			if (m_AttachDisplayObject != null)
			{
				if (m_AnimInfo != null)
				{
					for (short i = 0 ; i < pAttachDisplayObject.Length ; ++i)
					{
						var neededName = aAnimInfo.GetAttachPointName(i);
					
						for (short j = 0 ; j < m_AttachDisplayObject.Length ; ++j)
						{
							var oldName = m_AnimInfo.GetAttachPointName(j);
						
							// The first matching old name wins, and the inner loop stops there.
							if (neededName == oldName)
							{
								pAttachDisplayObject[i] = m_AttachDisplayObject[j];
								m_AttachDisplayObject[j] = null;
								break;
							}
						}
					}
				}
					
				foreach (var child in m_AttachDisplayObject)
				{
					if (child != null)
					{
						child.Destroy();
					}
				}
			}
			return pAttachDisplayObject;
		}

		/// <summary>
		/// Only here to add support for swapping symbols in the later as replacing
		/// resources will not be a supported feature but rather a swap of the symbols
		/// index with the NULL symbol.
		/// </summary>
		private void InitSwapSymbols()
		{
			// Starts as identity, so entry i maps cell i to itself and frames draw their own cells
			// until an entry is changed.
			ushort cellCount = m_TextureAtlas.m_CellCount;
			m_SwapTable = new List<short>(cellCount);
			for (short i = 0; i < cellCount; ++i)
			{
				m_SwapTable.Add(i); 
			}
		}

		private void PrepareUVs()
		{
			// Example for a 512x256 texture and an unrotated cell at x=128, y=64, size 32x16:
			// 0.25, (256-64)/256 = 0.75, 0.0625, 0.0625. For the same cell rotated, width and
			// height use each other's factors: 32/256 = 0.125 and 16/512 = 0.03125.
			int cellCount = m_TextureAtlas.m_CellCount;	
			m_PreCalcBoundary = new float[4*cellCount];
			int k = 0;
			float fWidthFactor, fHeightFactor;
			for (ushort i = 0; i < cellCount; ++i)
			{
				var cell = m_TextureAtlas.m_Cells[i];
				var texture = m_TextureAtlas.m_Texture;

				fWidthFactor = 1f/texture.width;
				fHeightFactor = 1f/texture.height;
				
				m_PreCalcBoundary[k++] = cell.m_X*fWidthFactor;
				// The cell's y is subtracted from the texture height to get v, which flips the
				// vertical axis.
				m_PreCalcBoundary[k++] = (texture.height - cell.m_Y)*fHeightFactor;

				//If symbol cell is rotated, switch height and width
				if (cell.m_Rotated == 1)
				{
					m_PreCalcBoundary[k++] = cell.m_Width*fHeightFactor;
					m_PreCalcBoundary[k++] = cell.m_Height*fWidthFactor;	
				}
				else
				{
					m_PreCalcBoundary[k++] = cell.m_Width*fWidthFactor;
					m_PreCalcBoundary[k++] = cell.m_Height*fHeightFactor;
				}
			}
		}
		
		
		
		private short GetAttachPointIndex(string[] aAttachPointPath)
		{
			// Only the first path segment is looked up, lower-cased; a negative result means the
			// anim info has no attach point by that name.
			string idPoint = aAttachPointPath[0].ToLower();
			short idx = m_AnimInfo.GetAttachPointIndex(idPoint);
			return idx;
		}

		private string[] SplitAttachPointPath(string aAttachPointPath)
		{
			return aAttachPointPath.Split('/');
		}

		private string GetNextLevelAttachPointPath(string[] aAttachPointPath)
		{
			// Joins every segment after the first, so "arm/hand/ring" becomes "hand/ring".
			return string.Join("/", aAttachPointPath, 1, aAttachPointPath.Length - 1);
		}

		internal override AbstractMultiSpriteAttachable GetChildren(string aAttachPointPath)
		{
			// Resolves one segment here and hands the rest to the child. It returns null when the
			// first segment is unknown, and the slot's contents, possibly null, when the path ends
			// or the slot is empty. Example: "arm/hand" finds the arm slot and asks its child for
			// "hand".
			string[] pathParts = SplitAttachPointPath(aAttachPointPath);
			short idx = GetAttachPointIndex(pathParts);
			
			if (idx < 0)
			{
				return null;
			}
			
			if (pathParts.Length == 1 || m_AttachDisplayObject[idx] == null)
			{
				return m_AttachDisplayObject[idx];
			}

			string nextLevelPath = GetNextLevelAttachPointPath(pathParts);
			return m_AttachDisplayObject[idx].GetChildren(nextLevelPath);
		}
		
		private RData GetAnimRData(string aAnimName)
		{
			// Needs m_AnimPath, set by an RData Init overload or the path overload; without it
			// this logs an error and returns null, which callers pass on to Play.
			if(string.IsNullOrEmpty(m_AnimPath))
			{
				m_Logger.LogError("You cannot use AnimName if you didn't set the AnimPath. Call the good Init overload or use the inspector.");
				return null;	
			}

			// The name is combined with m_AnimPath as a TextAsset resource.
			return new RData(m_AnimPath, aAnimName, typeof(TextAsset));
		}
		
		internal void ClearDraw()
		{
			// Empties the Unity mesh and the shared vertex info and marks this sprite dirty so the
			// next fill starts from zero vertices.
			m_Mesh.Clear();
			m_MeshVertexInfo.Reset();
			m_Dirty = true;
		}
		
		internal void Draw()
		{
			// The rebuild runs only when this sprite or a child reports dirty; it refills
			// m_MeshVertexInfo from submesh 0 and then copies every channel into the mesh.
			if (ValidateIsDirty())
			{
				ClearDraw();
				Draw(0, ref m_MeshVertexInfo);

				// Set the game object's mesh
				m_Mesh.subMeshCount = m_MeshVertexInfo.m_SubmeshCount;
				// Vertices and subMeshCount are set before SetTriangles, because each submesh's
				// indices refer to these vertices and ids.
				m_Mesh.vertices = m_MeshVertexInfo.m_Vertices.ToArray();
				m_Mesh.uv = m_MeshVertexInfo.m_UVs.ToArray();
				m_Mesh.colors32 = m_MeshVertexInfo.m_ColorModulate.ToArray();
				// The tangent channel carries the additive color that Draw(int, ref MeshInfo)
				// stores in m_ColorAdd.
				m_Mesh.tangents = m_MeshVertexInfo.m_ColorAdd.ToArray();
				if (m_MeshRenderer != null)
				{
					// One material per submesh, in the order AddSubMesh recorded them.
					m_MeshRenderer.sharedMaterials = m_MeshVertexInfo.m_Materials.ToArray();
				}

				int submeshCount = m_MeshVertexInfo.m_Triangles.Length;
				for (int i = 0; i < submeshCount; i++)
				{
					m_Mesh.SetTriangles(m_MeshVertexInfo.m_Triangles[i].ToArray(), i);
				}
				m_Dirty = false;
			}
		}

		/// <summary>
		/// Scratch values reused in the draw loop so no new vectors are created for each vertex.
		/// </summary>
		private Vector3 _tempVector3 = Vector3.zero;
		private Vector2 _tempVector2 = Vector2.zero;
		private Vector4 _tempVector4 = Vector4.zero;
		private float _tempFloat;

		internal override void Draw(int aSubMeshId, ref MeshInfo aMeshVertexInfo)
		{
			// Reserves room for the worst case of four vertices and six indices per instance;
			// hidden cells and attach points use less. aSubMeshId is only passed on to children,
			// increased by one.
			List<AnimInfo.MatrixAnimationFrame> frames = m_AnimInfo.m_MatrixAnimationFrameVec[m_FrameIndex].m_Frames;
			int instanceCount = (int)m_AnimInfo.m_MatrixAnimationFrameVec[m_FrameIndex].m_InstanceCount;
			int trianglesIndex = 0;
			m_Quads.Resize(instanceCount);
			m_Triangles.Resize(instanceCount * 6);
			aMeshVertexInfo.Extend(instanceCount * 4);

			for (int i = 0; i < instanceCount; ++i)
			{
				var instance = frames[i];

				// The instance matrix is the combined matrix of the animation key frame and the parent matrix
				// In it new form, the instance matrix can be used to transform both vertex and anchor from parent to local space
				// As well as being used to transform vertex from local to world space.
				m_SymbolMatrix[2] = 0;
				// The fixed row of the affine matrix is written again for each instance, because
				// the slots are shared across instances.
				m_SymbolMatrix[5] = 0;
				m_SymbolMatrix[8] = 1;

				if (m_ParentMatrix == null)
				{
					// When there is no parent matrix, we use the pre scaled local space matrix that does not combined with the screen resolution matrix
					m_SymbolMatrix[0] = instance.m_ScaledMat[0];
					// A root sprite uses the pre-scaled matrix. The six instance values [a, b, c,
					// d, tx, ty] go into column-major slots 0, 1, 3, 4, 6 and 7.
					m_SymbolMatrix[1] = instance.m_ScaledMat[1];
					m_SymbolMatrix[3] = instance.m_ScaledMat[2];
					m_SymbolMatrix[4] = instance.m_ScaledMat[3];
					m_SymbolMatrix[6] = instance.m_ScaledMat[4];
					m_SymbolMatrix[7] = instance.m_ScaledMat[5];
				}
				else
				{
					m_SymbolMatrix[0] = instance.m_Mat[0];
					m_SymbolMatrix[1] = instance.m_Mat[1];
					m_SymbolMatrix[3] = instance.m_Mat[2];
					m_SymbolMatrix[4] = instance.m_Mat[3];
					m_SymbolMatrix[6] = instance.m_Mat[4];
					m_SymbolMatrix[7] = instance.m_Mat[5];
					// Multiply by the parent matrix, 'unrolled'
					
					_tempFloat = m_ParentMatrix[0] * m_SymbolMatrix[0] + m_ParentMatrix[3] * m_SymbolMatrix[1];
					// Each pair of results needs both old values, so the first result waits in
					// _tempFloat until the second is computed. Example: parent scale 2 with
					// translation (10, 0) and symbol translation (3, 4) give [6] = 2*3 + 0*4 + 10
					// = 16 and [7] = 0*3 + 2*4 + 0 = 8.
					m_SymbolMatrix[1] = m_ParentMatrix[1] * m_SymbolMatrix[0] + m_ParentMatrix[4] * m_SymbolMatrix[1];
					m_SymbolMatrix[0] = _tempFloat;

					_tempFloat = m_ParentMatrix[0] * m_SymbolMatrix[3] + m_ParentMatrix[3] * m_SymbolMatrix[4];
					m_SymbolMatrix[4] = m_ParentMatrix[1] * m_SymbolMatrix[3] + m_ParentMatrix[4] * m_SymbolMatrix[4];
					m_SymbolMatrix[3] = _tempFloat;

					_tempFloat = m_ParentMatrix[0] * m_SymbolMatrix[6] + m_ParentMatrix[3] * m_SymbolMatrix[7] + m_ParentMatrix[6];
					m_SymbolMatrix[7] = m_ParentMatrix[1] * m_SymbolMatrix[6] + m_ParentMatrix[4] * m_SymbolMatrix[7] + m_ParentMatrix[7];
					m_SymbolMatrix[6] = _tempFloat;
				}

				// Check if instance is an attach point
				if (instance.m_CellIdx.m_IsAttachPoint)
				{
					// For attach points, m_CellIndex indexes m_AttachDisplayObject and
					// m_AttachPointOffset, not the atlas.
					var attachableObject = m_AttachDisplayObject[instance.m_CellIdx.m_CellIndex];

					if (attachableObject != null)
					{
						// The child holds a reference to this array, not a copy; the next instance
						// overwrites it, which works only because the child draws within this same
						// iteration.
						attachableObject.m_ParentMatrix = m_SymbolMatrix;
						attachableObject.m_PositionOffset = m_AnimInfo.m_AttachPointOffset[instance.m_CellIdx.m_CellIndex];

						// An index past the end of the swap table, which is sized to the atlas
						// cell count, is always shown.
						bool showSwappedAttachpoint = instance.m_CellIdx.m_CellIndex >= m_SwapTable.Count ||
													  m_SwapTable[instance.m_CellIdx.m_CellIndex] != INVISIBLE_CELL;

						if (showSwappedAttachpoint)
						{
							// The quads gathered so far are closed as a submesh before the child
							// adds its own, so the frame's instance order carries over into
							// submesh order. Index scratch then restarts at 0.
							if (trianglesIndex > 0)
							{
								// First end last batch
								aMeshVertexInfo.AddSubMesh(m_TextureAtlas.m_Material, m_Triangles.ToArray(), trianglesIndex);

								trianglesIndex = 0;
							}

							// The color of the attach point's anim frame has higher priority
							// e.g. Change the color of one arm
							if (IsColorUserSet(instance.m_ColorModulate))
							{
								attachableObject.SetFrameColorEffect(instance.m_ColorModulate);
							}

							attachableObject.Draw(aSubMeshId + 1, ref aMeshVertexInfo);
						}
					}
				}
				else
				{
					var quad = m_Quads[i];
					// The frame's cell index goes through the swap table, and the remapped index
					// picks both the atlas cell and its UVs.
					short cellIndex = m_SwapTable[instance.m_CellIdx.m_CellIndex];
					var cell = m_TextureAtlas.m_Cells[cellIndex];

					// Each cell's four UV values start at 4 * cellIndex in m_PreCalcBoundary.
					int uvIndex = cellIndex * 4;
					quad.SetUV(m_PreCalcBoundary[uvIndex], m_PreCalcBoundary[uvIndex + 1], 
						m_PreCalcBoundary[uvIndex + 2], m_PreCalcBoundary[uvIndex + 3], cell.m_Rotated);

					// Cell offset, pos offset is for calculation of attach point rotation and scale
					float offsetX = cell.m_OffsetX;
					float offsetY = cell.m_OffsetY;

					// The attach-point offset from the parent is added to the cell offset; its y
					// part is subtracted.
					quad.FastUpdateValue(m_SymbolMatrix, cell.m_Width, cell.m_Height, offsetX + m_PositionOffset.x, offsetY - m_PositionOffset.y);

					// Hidden cells still have their quad computed but add no vertices or indices.
					if (m_SwapTable[instance.m_CellIdx.m_CellIndex] != INVISIBLE_CELL)
					{
						int currVertexCount = aMeshVertexInfo.m_VertexCount;

						// The additive color goes in as a Vector4, which Draw() writes to the mesh
						// tangents.
						_tempVector4.x = instance.m_ColorAdd.r;
						_tempVector4.y = instance.m_ColorAdd.g;
						_tempVector4.z = instance.m_ColorAdd.b;
						_tempVector4.w = instance.m_ColorAdd.a;

						for (int j = 0; j < 4; j++)
						{
							_tempVector3.x = quad.m_Vertices[j].x;
							_tempVector3.y = quad.m_Vertices[j].y;
							_tempVector3.z = quad.m_Vertices[j].z;
							aMeshVertexInfo.m_Vertices[currVertexCount + j] = _tempVector3;
							
							_tempVector2.x = quad.m_UV[j].x;
							_tempVector2.y = quad.m_UV[j].y;
							aMeshVertexInfo.m_UVs[currVertexCount + j] = _tempVector2;
							
							// Precedence: this sprite's override color, then the color passed down
							// by the parent frame, then the instance's own color.
							Color32 color = IsColorUserSet(m_OverrideColorEffect) ? m_OverrideColorEffect :
											IsColorUserSet(m_ParentFrameColorEffect) ? m_ParentFrameColorEffect :
											instance.m_ColorModulate;
							aMeshVertexInfo.m_ColorModulate[currVertexCount + j] = color;
							aMeshVertexInfo.m_ColorAdd[currVertexCount + j] = _tempVector4;
						}

						// Add indices to the submesh
						m_Triangles[trianglesIndex + 0] = currVertexCount;
						m_Triangles[trianglesIndex + 1] = currVertexCount + 1;
						m_Triangles[trianglesIndex + 2] = currVertexCount + 2;
						m_Triangles[trianglesIndex + 3] = currVertexCount + 2;
						m_Triangles[trianglesIndex + 4] = currVertexCount + 1;
						m_Triangles[trianglesIndex + 5] = currVertexCount + 3;

						aMeshVertexInfo.m_VertexCount += 4;
						trianglesIndex += 6;
					}
				}
			}

			// Flush last batch
			if (trianglesIndex > 0)
			{
				// Quads after the last attach point, or every quad if none was drawn, become the
				// final submesh with the atlas material.
				aMeshVertexInfo.AddSubMesh(m_TextureAtlas.m_Material, m_Triangles.ToArray(), trianglesIndex);
			}
		}

		private bool IsColorUserSet(Color32 aColor)
		{
			// Opaque white (255,255,255,255) is the "unset" marker; any other value counts as set,
			// including white with a lower alpha.
			return aColor.r != 255 ||
				   aColor.g != 255 ||
				   aColor.b != 255 ||
				   aColor.a != 255;
		}
		
		internal override bool ValidateIsDirty()
		{
			// Checks this sprite first, then asks each attached child, which in turn checks its
			// own children.
			if (m_Dirty)
			{
				return true;
			}
			for (int i = 0; i < m_AttachDisplayObject.Length; i++)
			{
				if (m_AttachDisplayObject[i] != null)
				{
					if (m_AttachDisplayObject[i].ValidateIsDirty())
					{
						return true;
					}
				}
			}
			return false;
		}

		internal void SetFrame(ushort aIndex)
		{
			m_FrameIndex = aIndex;
			// Marks the sprite dirty so the next Draw renders the new frame.
			m_Dirty = true;
		}
		//--------------------------------------------------------------------
		// IAnimationPlayable methods
		
		public void Update()
		{
			// Children advance before this controller; then Draw rebuilds only if something is
			// dirty.
			UpdateAnim();
			Draw();
		}

		public void UpdateAnim()
		{
			// Before Init there is no controller, and every controller call in this class is
			// skipped.
			if (m_AnimController == null)
			{
				return;
			}
			for (int i = 0; i < m_AttachDisplayObject.Length; i++)
			{
				// Only children that implement IAnimationPlayable are advanced.
				var attachDisplayObj = m_AttachDisplayObject[i] as IAnimationPlayable;
				if (attachDisplayObj != null)
				{
					attachDisplayObj.UpdateAnim();
				}
			}
			
			m_AnimController.Update();
		}
		
		public void Play(AnimationController.PlayMode aPlayMode)
		{
			if (m_AnimController == null)
			{
				return;
			}
			m_AnimController.Play(aPlayMode);
			// Marked dirty so the next Draw shows the restarted animation.
			m_Dirty = true;
		}

		public void Play(string aAnimName, AnimationController.PlayMode aPlayMode)
		{
			// Gets a null RData when no anim path was set; see GetAnimRData.
			Play(GetAnimRData(aAnimName), aPlayMode);
		}

		public void Play(RData aAnimRData, AnimationController.PlayMode aPlayMode)
		{
			// LoadAnim replaces the controller, so callbacks added through the
			// Add...TriggeredEvent methods stay on the old controller and must be added again.
			var animInfo = AnimInfoManager.Instance.GetAnimInfo(aAnimRData, out m_PlayingAnimRData);
			LoadAnim(animInfo);
			Play(aPlayMode);
		}

		public void Play(AnimInfo aAnimInfo, AnimationController.PlayMode aPlayMode)
		{
			// m_PlayingAnimRData is not updated here, so CurrentAnimRData keeps the previous
			// value.
			LoadAnim(aAnimInfo);
			Play(aPlayMode);
		}

		public void Play(string aAttachPointPath, string aAnimName, AnimationController.PlayMode aPlayMode)
		{
			Play(aAttachPointPath, GetAnimRData(aAnimName), aPlayMode);
		}

		public void Play(string aAttachPointPath, RData aAnimRData, AnimationController.PlayMode aPlayMode)
		{
			// Nothing happens when the path does not resolve or the child does not implement
			// IAnimationPlayable; the same holds for every path-based overload below.
			var animationPlayable = GetChildren(aAttachPointPath) as IAnimationPlayable;
			
			if (animationPlayable != null)
			{
				animationPlayable.Play(aAnimRData, aPlayMode);
			}
		}
		
		public void Play(string aAttachPointPath, AnimInfo aAnimInfo, AnimationController.PlayMode aPlayMode)
		{
			var animationPlayable = GetChildren(aAttachPointPath) as IAnimationPlayable;
			
			if (animationPlayable != null)
			{
				animationPlayable.Play(aAnimInfo, aPlayMode);
			}
		}

		public void Pause()
		{
			if (m_AnimController == null)
			{
				return;
			}
			// The frame stays the same, so nothing is marked dirty, unlike Stop.
			m_AnimController.Pause();
		}

		public void Pause(string aAttachPointPath)
		{
			var animationPlayable = GetChildren(aAttachPointPath) as IAnimationPlayable;
			
			if (animationPlayable != null)
			{
				animationPlayable.Pause();
			}
		}

		public void Resume()
		{
			if (m_AnimController == null)
			{
				return;
			}
			m_AnimController.Resume();
		}

		public void Resume(string aAttachPointPath)
		{
			var animationPlayable = GetChildren(aAttachPointPath) as IAnimationPlayable;
			
			if (animationPlayable != null)
			{
				animationPlayable.Resume();
			}
		}

		public void Stop()
		{
			if (m_AnimController == null)
			{
				return;
			}
			m_AnimController.Stop();
			m_Dirty = true;
		}

		public void Stop(string aAttachPointPath)
		{
			var animationPlayable = GetChildren(aAttachPointPath) as IAnimationPlayable;
			
			if (animationPlayable != null)
			{
				animationPlayable.Stop();
			}
		}
		
		public void AddFirstFrameTriggeredEvent(Action aCallback)
		{
			if (m_AnimController == null)
			{
				return;
			}
			m_AnimController.OnFirstFrameTriggered += aCallback;
		}

		public void AddFirstFrameTriggeredEvent(string aAttachPointPath, Action aCallback)
		{
			var animationPlayable = GetChildren(aAttachPointPath) as IAnimationPlayable;
			
			if (animationPlayable != null)
			{
				animationPlayable.AddFirstFrameTriggeredEvent(aCallback);
			}
		}

		public void RemoveFirstFrameTriggeredEvent(Action aCallback)
		{
			if (m_AnimController == null)
			{
				return;
			}
			m_AnimController.OnFirstFrameTriggered -= aCallback;
		}

		public void RemoveFirstFrameTriggeredEvent(string aAttachPointPath, Action aCallback)
		{
			var animationPlayable = GetChildren(aAttachPointPath) as IAnimationPlayable;
			
			if (animationPlayable != null)
			{
				animationPlayable.RemoveFirstFrameTriggeredEvent(aCallback);
			}
		}

		public void AddLastFrameTriggeredEvent(Action aCallback)
		{
			if (m_AnimController == null)
			{
				return;
			}
			m_AnimController.OnLastFrameTriggered += aCallback;
		}

		public void AddLastFrameTriggeredEvent(string aAttachPointPath, Action aCallback)
		{
			var animationPlayable = GetChildren(aAttachPointPath) as IAnimationPlayable;
			
			if (animationPlayable != null)
			{
				animationPlayable.AddLastFrameTriggeredEvent(aCallback);
			}
		}

		public void RemoveLastFrameTriggeredEvent(Action aCallback)
		{
			if (m_AnimController == null)
			{
				return;
			}
			m_AnimController.OnLastFrameTriggered -= aCallback;
		}

		public void RemoveLastFrameTriggeredEvent(string aAttachPointPath, Action aCallback)
		{
			var animationPlayable = GetChildren(aAttachPointPath) as IAnimationPlayable;
			
			if (animationPlayable != null)
			{
				animationPlayable.RemoveLastFrameTriggeredEvent(aCallback);
			}
		}

		public void SetAnimTimeScale(float aTimeScale)
		{
			// Stored even without a controller, so the next LoadAnim picks it up.
			m_AnimTimeScale = aTimeScale;
			if (m_AnimController == null)
			{
				return;
			}
			m_AnimController.AnimTimeScale = m_AnimTimeScale;
		}

		public void SetAnimTimeScale(string aAttachPointPath, float aTimeScale)
		{
			var animationPlayable = GetChildren(aAttachPointPath) as IAnimationPlayable;
			
			if (animationPlayable != null)
			{
				animationPlayable.SetAnimTimeScale(aTimeScale);
			}
		}

		public void SetAnimPosition(ushort aIndex)
		{
			if (m_AnimController == null)
			{
				return;
			}
			m_AnimController.SetAnimPosition(aIndex);
			// Marked dirty so the jump shows on the next Draw.
			m_Dirty = true;
		}

		public void SetAnimPosition(string aAttachPointPath, ushort aIndex)
		{
			var animationPlayable = GetChildren(aAttachPointPath) as IAnimationPlayable;
			
			if (animationPlayable != null)
			{
				animationPlayable.SetAnimPosition(aIndex);
			}
		}

		public int GetCurrentFrame()
		{
			// Returns the index last set by SetFrame, starting at 0.
			return m_FrameIndex;
		}

		public int GetCurrentFrame(string aAttachPointPath)
		{
			var animationPlayable = GetChildren(aAttachPointPath) as IAnimationPlayable;

			if (animationPlayable == null)
			{
				// An unresolved path is logged and reported as frame 0.
				m_Logger.LogFormat(LogType.Error, "Children not found: {0}.", aAttachPointPath);
				return 0;
			}
			return animationPlayable.GetCurrentFrame();
		}

		public int GetFrameCount()
		{
			// Counts the frames of the current anim info.
			return m_AnimInfo.m_MatrixAnimationFrameVec.Count;
		}

		public int GetFrameCount(string aAttachPointPath)
		{
			var animationPlayable = GetChildren(aAttachPointPath) as IAnimationPlayable;

			if (animationPlayable == null)
			{
				m_Logger.LogFormat(LogType.Error, "Children not found: {0}.", aAttachPointPath);
				return 0;
			}
			
			return animationPlayable.GetFrameCount();
		}

		public override bool AttachMultiSprite(string aAttachPointPath, AbstractMultiSpriteAttachable aMultiSprite)
		{
			string[] pathParts = SplitAttachPointPath(aAttachPointPath);
			// A single segment stores the sprite in this object's slot; a longer path is handed to
			// the child in the first slot. It returns false when the first segment is unknown or
			// an intermediate slot is empty.
			short idx = GetAttachPointIndex(pathParts);
			if (idx < 0)
			{
				return false;
			}
			
			if (pathParts.Length == 1)
			{
				if (m_AttachDisplayObject[idx] != null)
				{
					string log = string.Format("The AttachPoint '{0}' already contains a MultiSprite. The old MultiSprite will be destroyed.",
						pathParts[0]);
					m_Logger.LogWarning(log);
					// The occupant is destroyed, not returned, before the new sprite takes its
					// place.
					DetachMultiSprite(aAttachPointPath);
				}
				m_AttachDisplayObject[idx] = aMultiSprite;
				// Only the final level marks itself dirty; parents notice the change through
				// ValidateIsDirty.
				m_Dirty = true;
				return true;
			}

			if (m_AttachDisplayObject[idx] != null)
			{
				string nextLevelPath = GetNextLevelAttachPointPath(pathParts);
				return m_AttachDisplayObject[idx].AttachMultiSprite(nextLevelPath, aMultiSprite);
			}
			return false;
		}

		public override bool DetachMultiSprite(string aAttachPointPath)
		{
			string[] pathParts = SplitAttachPointPath(aAttachPointPath);
			// At the last segment the child is destroyed and its slot cleared; deeper paths are
			// handed down. Returns false when any slot along the path is empty.
			short idx = GetAttachPointIndex(pathParts);
			
			if (idx < 0)
			{
				return false;
			}
			
			if (m_AttachDisplayObject[idx] != null)
			{
				if (pathParts.Length == 1)
				{
					m_AttachDisplayObject[idx].Destroy();
					m_AttachDisplayObject[idx] = null;
					m_Dirty = true; 
					return true;
				}
				string nextLevelPath = GetNextLevelAttachPointPath(pathParts);
				return m_AttachDisplayObject[idx].DetachMultiSprite(nextLevelPath);
			}
			return false;
		}

		public override bool SetAttachPointColor(string aAttachPointPath, Color aColor)
		{
			string[] pathParts = SplitAttachPointPath(aAttachPointPath);
			// Sets a non-recursive override color on the child at the path. Returns false when the
			// path is unknown or ends at an empty slot.
			short idx = GetAttachPointIndex(pathParts);
			if (idx < 0)
			{
				return false;
			}
			
			if (pathParts.Length == 1)
			{
				if (m_AttachDisplayObject[idx] == null)
				{
					return false;
				}
				m_AttachDisplayObject[idx].SetOverrideColorEffect(aColor, false);
				m_Dirty = true; 
				return true;
			}
			if (m_AttachDisplayObject[idx] != null)
			{
				string nextLevelPath = GetNextLevelAttachPointPath(pathParts);
				return m_AttachDisplayObject[idx].SetAttachPointColor(nextLevelPath, aColor);
			}
			return false;
		}

		public void SetMultiSpriteColor(Color aColor, bool aRecursiveInAttachPoints)
		{
			// Applies the color to this sprite and, if asked, to every attached descendant.
			SetOverrideColorEffect(aColor, aRecursiveInAttachPoints);
			m_Dirty = true;
		}

		internal override void SetFrameColorEffect(Color aColor)
		{
			// Not marked dirty here; the parent calls this during its own Draw, just before
			// drawing this child.
			m_ParentFrameColorEffect = aColor;
		}

		internal override void SetOverrideColorEffect(Color aColor, bool aRecursiveInAttachPoints = false)
		{
			// Does not mark anything dirty; the callers SetMultiSpriteColor and
			// SetAttachPointColor do.
			m_OverrideColorEffect = aColor;
			
			if (aRecursiveInAttachPoints)
			{
				// Apply the color to AttachPoint
				foreach (AbstractMultiSpriteAttachable child in m_AttachDisplayObject)
				{
					if (child != null)
					{
						child.SetOverrideColorEffect(aColor, true);
					}
				}
			}
		}
		public Material GetMaterial()
		{
			// Returns the atlas material that every submesh of this sprite uses.
			return m_TextureAtlas.m_Material;
		}
	}
}
