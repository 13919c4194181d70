using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;
using Timeline;

[ExecuteInEditMode]
public partial class MeshTrail : MonoBehaviour, IDisposable
{
    //===============================
    // Fields


    public static bool DebugDisable = false;
    public static bool UseEngineSkinPose = false;

    public SkinnedMeshRenderer SourceSkinnedMesh;
    public MeshFilter SourceMesh;
    public Material Material;
    public Texture2D DensityTexture;
    public bool InverseDensityTexture;
    public bool useVertexColors;

    public float Width;
    [Range(1, MaxSubSampling)] public int SubSampling;

    public int TrailCount;
    public int MaxParticleCount;
    public int ParticlesPerSecond;

    public float Duration;
    public float RandomDuration;

    public Vector3 AdditiveVelocity;
    public Vector3 AdditiveVortexVelocity;

    public float CameraVelocityInheritance;

    public MeshTrailTurbulence[] Turbulences;

    public float TeleportationThreshold;
    public float pushTowardsNormals = 0;

    public bool EnableBaseColor;
    public Texture2D BaseColorTexture;

    public AnimationCurve ScaleOverLifetime;
    public AnimationCurve OpacityOverLifetime;
    public AnimationCurve ColorSaturationOverLifetime;
    public AnimationCurve InitialSpeedToOpacity;
    public AnimationCurve DistanceToOpacity;

    public bool RenderAsQuads;
    public bool DebugDrawParticles;
    public bool DebugDrawVortices;
    public bool FaceCamera;

    public bool UseXCoordToScaleEmitterDistribution;
    public Vector3 EmitterMaxDistance;

    public AnimationCurve AdditiveVelocityXCurve;
    public AnimationCurve AdditiveVelocityYCurve;
    public AnimationCurve AdditiveVelocityZCurve;

    [Tooltip("Multiplier for the bounds used for frustum culling of this mesh trail. Each bounds extent is multiplied by the corresponding vector value.")]
    public Vector3 BoundsExtentsMultiplier;

    static ComputeShader m_computeShader;

    Transform[] m_bones;
    Matrix4x4[] m_bindPoses;

    Mesh m_mesh;
    bool m_meshIsPooled;
    Material m_visualizerMaterial;
    MeshFilter m_meshFilter;
    Mesh m_renderMesh;

    public Renderer Renderer;

    [SerializeField]
    [HideInInspector]
    bool m_initialized = false;

    [SerializeField]
    [HideInInspector]
    int m_effectiveTrailCount;

    [HideInInspector]
    [SerializeField]
    int m_effectiveMaxParticleCount;

    [HideInInspector]
    [SerializeField]
    int m_totalParticleCount;

    [HideInInspector]
    [SerializeField]
    List<MeshTrailEmitter> m_emitters;

    int m_step1EmitNewParticlesComputeKernelId;
    int m_step1UpdateParticlesComputeKernelId;
    int m_step2ComputeKernelId;
    int m_step3ComputeKernelId;
    int m_clearStateComputeKernelId;
    int m_clearParticlesComputeKernelId;
    int m_clearVorticesComputeKernelId;

    int m_maxVorticesCount;
    int m_particleCount;
    int m_firstParticleIndex;
    int m_SavedParticlesCount;
    bool m_CanRestoreParticlesCount;
    bool m_clear;

    Texture2D m_lifetimeAnimatedParametersTexture;
    Texture2D m_initialSpeedAnimatedParametersTexture;
    float m_initialSpeedAnimatedParametersMaxSpeed;
    Texture2D m_lifetimeAdditiveVelocityTexture;
    Texture2D m_distanceAnimatedParametersTexture;
    float m_distanceAnimatedParametersMaxDistance;

    Matrix4x4[] m_skinningMatricesBufferData;

    bool m_runtimeInitialized;
    int m_frameIdOfLastSimulationUpdate;
    Vector3 m_previousPosition;
    Vector3? m_previousCameraPosition;
    float m_timeToEmitParticles;
    float m_teleportationThresholdSq;

    ComputeBuffer m_emittersBuffer;
    ComputeBuffer m_skinningMatricesBuffer;
    ComputeBuffer m_particlesBuffer;
    ComputeBuffer m_meshTrailStateBuffer;
    ComputeBuffer m_turbulencesBuffer;
    ComputeBuffer m_vorticesBuffer;

    // This is just a stub buffer
    ComputeBuffer m_vorticesBufferStub;

    MaterialPropertyBlock m_materialPropertyBlock;
    MaterialPropertyBlock m_customMaterialPropertyBlock;

    Bounds m_meshTrailBounds;

    int[] m_intParams;

    static readonly int PropertyIdMaxVortexCount = Shader.PropertyToID("MaxVorticesCount");

    static readonly int PropertyId_TurbulenceCount_MaxVortexCount_TrailCount_ParticleCount = Shader.PropertyToID("IntParams_TurbulenceCount_MaxVortexCount_TrailCount_ParticleCount");
    static readonly int PropertyId_TotalParticleCount_MaxParticleCount_RandomSeed_EmitParticles = Shader.PropertyToID("IntParams_TotalParticleCount_MaxParticleCount_RandomSeed_EmitParticles");

    static readonly int PropertyId_FaceCamera_FirstParticleIndex = Shader.PropertyToID("IntParams_FaceCamera_FirstParticleIndex");

    static readonly int PropertyId_CameraInheritedPositionDelta_CameraInheritedPositionDeltaLength = Shader.PropertyToID("Float3Params_CameraInheritedPositionDelta_CameraInheritedPositionDeltaLength");
    static readonly int PropertyId_ObjectVelocity_DeltaTimeSinceLastEmission = Shader.PropertyToID("Float3Params_ObjectVelocity_DeltaTimeSinceLastEmission");
    static readonly int PropertyId_AdditiveVelocity_DeltaTime = Shader.PropertyToID("Float3Params_AdditiveVelocity_DeltaTime");
    static readonly int PropertyId_AdditiveVortexVelocity_Duration = Shader.PropertyToID("Float3Params_AdditiveVortexVelocity_Duration");

    static readonly int PropertyId_RootBoneWorldMatrix = Shader.PropertyToID("Float4x4Params_RootBoneWorldMatrix");

    static readonly int PropertyIdEmitters = Shader.PropertyToID("_Emitters");
    static readonly int PropertyIdParticles = Shader.PropertyToID("_Particles");
    static readonly int PropertyIdVortices = Shader.PropertyToID("_Vortices");
    static readonly int PropertyIdTurbulences = Shader.PropertyToID("_Turbulences");
    static readonly int PropertyIdSkinningMatrices = Shader.PropertyToID("_SkinningMatrices");
    static readonly int PropertyIdTrailState = Shader.PropertyToID("_MeshTrailState");
    static readonly int PropertyIdEmitParticles = Shader.PropertyToID("EmitParticles");

    static readonly int PropertyIdMeshTrailRenderAsQuads = Shader.PropertyToID("_MeshTrailRenderAsQuads");
    static readonly int PropertyIdMeshTrailMaxParticleCount = Shader.PropertyToID("_MeshTrailMaxParticleCount");
    static readonly int PropertyIdMeshTrailParticleCount = Shader.PropertyToID("_MeshTrailParticleCount");
    static readonly int PropertyIdMeshTrailTrailCount = Shader.PropertyToID("_MeshTrailTrailCount");
    static readonly int PropertyIdMeshTrailWidth = Shader.PropertyToID("_MeshTrailWidth");
    static readonly int PropertyIdMeshTrailParticles = Shader.PropertyToID("_MeshTrailParticles");

    static readonly int PropertyIdMeshTrailEmitters = Shader.PropertyToID("_MeshTrailEmitters");
    static readonly int PropertyIdMeshTrailState = Shader.PropertyToID("_MeshTrailState");

    static readonly int PropertyIdMeshTrailBaseColorWeight = Shader.PropertyToID("_MeshTrailBaseColorWeight");
    
    static readonly int PropertyIdMeshTrailLifetimeAnimatedParameters = Shader.PropertyToID("_MeshTrailLifetimeAnimatedParametersTex");
    static readonly int PropertyIdMeshTrailLifetimeAdditiveVelocityParameters = Shader.PropertyToID("_MeshTrailLifetimeAdditiveVelocityTex");
    static readonly int PropertyIdMeshTrailInitialSpeedAnimatedParameters = Shader.PropertyToID("_MeshTrailInitialSpeedAnimatedParametersTex");
    static readonly int PropertyIdMeshTrailInitialSpeedAnimatedParametersMax = Shader.PropertyToID("_MeshTrailInitialSpeedAnimatedParametersMax");
    static readonly int PropertyIdMeshTrailDistanceAnimatedParameters = Shader.PropertyToID("_MeshTrailDistanceAnimatedParametersTex");
    static readonly int PropertyIdMeshTrailDistanceAnimatedParametersMax = Shader.PropertyToID("_MeshTrailDistanceAnimatedParametersMax");
    static readonly int PropertyIdMeshTrailBaseColorTex = Shader.PropertyToID("_MeshTrailBaseColorTex");

    const int ThreadGroupSize = 64;
    const int AnimatedParametersTextureWidth = 128;
    const int MaxSubSampling = 10;

    //===============================

    static bool IsExecutedInEditMode()
    {
        return Application.isEditor && !Application.isPlaying;
    }

    public void PropertyChanged()
    {
#if UNITY_EDITOR
        if (IsExecutedInEditMode())
        {
            m_initialized = false;
        }
#endif
    }

    public int ParticleCount { get { return m_firstParticleIndex; } }

    static bool IsUsingTextureMarker;
    
    float m_timelineDeltaTime = 0f;
    float m_previousTimelineSampleTime = 0f;
    bool m_timelineWasInPreview = false;

    public void Dispose()
    {
        OnDestroy();
    }

    public void SetCustomMaterialPropertyBlock(MaterialPropertyBlock materialPropertyBlock)
    {
        m_customMaterialPropertyBlock = materialPropertyBlock;
    }

    void UpdateMaterialShaderBlock(MaterialPropertyBlock materialPropertyBlock)
    {
        materialPropertyBlock.SetFloat(PropertyIdMeshTrailRenderAsQuads, RenderAsQuads ? 1f : 0f);
        materialPropertyBlock.SetInt(PropertyIdMeshTrailMaxParticleCount, m_effectiveMaxParticleCount);
        materialPropertyBlock.SetInt(PropertyIdMeshTrailParticleCount, m_totalParticleCount);
        materialPropertyBlock.SetFloat(PropertyIdMeshTrailWidth, Width);
        materialPropertyBlock.SetInt(PropertyIdMeshTrailTrailCount, m_effectiveTrailCount);
        materialPropertyBlock.SetBuffer(PropertyIdMeshTrailParticles, m_particlesBuffer);
        materialPropertyBlock.SetBuffer(PropertyIdMeshTrailEmitters, m_emittersBuffer);
        materialPropertyBlock.SetBuffer(PropertyIdMeshTrailState, m_meshTrailStateBuffer);
        materialPropertyBlock.SetFloat(PropertyIdMeshTrailBaseColorWeight, EnableBaseColor ? 1.0f : 0.0f);

        materialPropertyBlock.SetTexture(PropertyIdMeshTrailLifetimeAnimatedParameters, m_lifetimeAnimatedParametersTexture);
        materialPropertyBlock.SetTexture(PropertyIdMeshTrailLifetimeAdditiveVelocityParameters, m_lifetimeAdditiveVelocityTexture);
        materialPropertyBlock.SetTexture(PropertyIdMeshTrailInitialSpeedAnimatedParameters, m_initialSpeedAnimatedParametersTexture);
        materialPropertyBlock.SetFloat(PropertyIdMeshTrailInitialSpeedAnimatedParametersMax, m_initialSpeedAnimatedParametersMaxSpeed);

        materialPropertyBlock.SetTexture(PropertyIdMeshTrailDistanceAnimatedParameters, m_distanceAnimatedParametersTexture);
        materialPropertyBlock.SetFloat(PropertyIdMeshTrailDistanceAnimatedParametersMax, m_distanceAnimatedParametersMaxDistance);

        materialPropertyBlock.SetTexture(PropertyIdMeshTrailBaseColorTex, BaseColorTexture);
    }

    public void DebugRender(CommandBuffer commandBuffer)
    {
        if (!Renderer.enabled || DebugDisable)
        {
            return;
        }

        if ((DebugDrawParticles || DebugDrawVortices) && Material)
        {
            if (IsExecutedInEditMode())
            {
                if (m_visualizerMaterial == null)
                {
                    m_visualizerMaterial = CoreUtils.CreateEngineMaterial("Hidden/Trail/VFX_Debug");

                    if (!m_visualizerMaterial)
                    {
                        DebugDrawParticles = false;
                        DebugDrawVortices = false;
                    }
                }
            }

            if (m_materialPropertyBlock == null)
            {
                m_materialPropertyBlock = new MaterialPropertyBlock();
            }
            UpdateMaterialShaderBlock(m_materialPropertyBlock);
        }

        if (DebugDrawParticles && Material)
        {
            commandBuffer.DrawMeshInstancedProcedural(m_renderMesh, 0, m_visualizerMaterial, -1, m_firstParticleIndex, m_materialPropertyBlock);
        }
        if (DebugDrawVortices && Material)
        {
            commandBuffer.DrawProcedural(Matrix4x4.identity, m_visualizerMaterial, 1, MeshTopology.Points, ThreadGroupSize, 1, m_materialPropertyBlock);
        }
    }

    public void Simulate(CommandBuffer commandBuffer, Vector3 cameraPosition, float deltaTime)
    {
        if (!Renderer.enabled || DebugDisable)
        {
            return;
        }

        if (Time.frameCount == m_frameIdOfLastSimulationUpdate)
        {
            return;
        }

        m_frameIdOfLastSimulationUpdate = Time.frameCount;

        if (!m_initialized || !m_runtimeInitialized || m_particlesBuffer == null)
        {
            RuntimeInitialize();
            m_initialized = m_particlesBuffer != null;
            if (!m_initialized)
                return;
        }

        m_customMaterialPropertyBlock = null;

        if (m_materialPropertyBlock == null)
        {
            m_materialPropertyBlock = new MaterialPropertyBlock();
        }

        UpdateMaterialShaderBlock(m_materialPropertyBlock);
        
        if (m_clear)
        {
            commandBuffer.SetComputeBufferParam(m_computeShader, m_clearStateComputeKernelId, PropertyIdMeshTrailState, m_meshTrailStateBuffer);
            commandBuffer.SetComputeBufferParam(m_computeShader, m_clearParticlesComputeKernelId, PropertyIdParticles, m_particlesBuffer);
            commandBuffer.SetComputeBufferParam(m_computeShader, m_clearVorticesComputeKernelId, PropertyIdVortices, m_vorticesBuffer);
            commandBuffer.SetComputeIntParam(m_computeShader, PropertyId_TotalParticleCount_MaxParticleCount_RandomSeed_EmitParticles, 0);
            commandBuffer.SetComputeIntParam(m_computeShader, PropertyIdMaxVortexCount, m_maxVorticesCount);
            commandBuffer.SetComputeIntParam(m_computeShader, PropertyId_TurbulenceCount_MaxVortexCount_TrailCount_ParticleCount, 0);

            commandBuffer.DispatchCompute(m_computeShader, m_clearStateComputeKernelId, 1, 1, 1);

            int clearParticleGroupcount = Mathf.CeilToInt(1f * m_totalParticleCount / ThreadGroupSize);
            commandBuffer.DispatchCompute(m_computeShader, m_clearParticlesComputeKernelId, clearParticleGroupcount, 1, 1);

            int clearVorticesGroupcount = Mathf.CeilToInt(1f * m_maxVorticesCount / ThreadGroupSize);
            commandBuffer.DispatchCompute(m_computeShader, m_clearVorticesComputeKernelId, clearVorticesGroupcount, 1, 1);

            m_clear = false;
        }

        var currentState = new MeshTrailState();
        var intParams = new int[] { Turbulences.Length, m_maxVorticesCount, m_effectiveTrailCount, m_particleCount };
        Vector4 additiveVelocity = default;
        var additiveVortexVelocity = new Vector4(AdditiveVortexVelocity.x, AdditiveVortexVelocity.y, AdditiveVortexVelocity.z, Duration > 0f ? 1f / Duration : float.MaxValue);

        bool emitParticles = false;

        currentState.NextVortexIndex = 0xFEEFBEEF;
        currentState.BoundsMax.x = float.MinValue;
        currentState.BoundsMax.y = float.MinValue;
        currentState.BoundsMax.z = float.MinValue;
        currentState.BoundsMin.x = float.MaxValue;
        currentState.BoundsMin.y = float.MaxValue;
        currentState.BoundsMin.z = float.MaxValue;

        var firstParticleIndex = 0;

        Vector3 thisPosition = transform.position;
        bool positionChanged = thisPosition != m_previousPosition;
        m_previousPosition = thisPosition;

        var previousCameraPosition = m_previousCameraPosition;
        bool cameraPositionChanged = m_previousCameraPosition != cameraPosition;
        m_previousCameraPosition = cameraPosition;

        if (Application.isPlaying)
        {
            m_timeToEmitParticles -= deltaTime;
        }
        else
        {
            m_timeToEmitParticles += deltaTime;
        }

        additiveVelocity = new Vector4(AdditiveVelocity.x, AdditiveVelocity.y, AdditiveVelocity.z, deltaTime);

        int particleGroupcount;
        int vorticesGroupcount;

        if ((Application.isPlaying ? m_timeToEmitParticles <= 0.0f : m_timeToEmitParticles >= 0.0f) && positionChanged) //if position not changed, do not emit - mesh trail had have one good point at least
        {
            var lastEmitPosition = Application.isPlaying ? m_emitters[0].Position : m_emitters[0].LastEmittedParticlePosition;
            var emitterPosition = (Renderer != null && Renderer is SkinnedMeshRenderer) ? UseEngineSkinPose ? m_emitters[0].WorldPosition : m_emitters[0].Position : transform.position;

            int effectiveParticlesPerSecond = cameraPositionChanged ? ParticlesPerSecond : 1;//if camera not change, do not calculate particle count based on camera movement

            var particlesToEmit = Mathf.CeilToInt(effectiveParticlesPerSecond * (emitterPosition - lastEmitPosition).magnitude);

            if (particlesToEmit > 0)
            {
                m_CanRestoreParticlesCount = true;
                m_SavedParticlesCount = m_particleCount;

                m_particleCount = Mathf.Clamp(m_particleCount + particlesToEmit, 0, m_effectiveMaxParticleCount);

                m_firstParticleIndex = (m_firstParticleIndex + particlesToEmit) % m_effectiveMaxParticleCount;

                float timeToEmitParticles = 1.0f / effectiveParticlesPerSecond;
                float randomTime = UnityEngine.Random.Range(0, timeToEmitParticles / m_effectiveTrailCount);

                if (Application.isPlaying)
                {
                    m_timeToEmitParticles = timeToEmitParticles - randomTime;
                }
                else
                {
                    m_timeToEmitParticles = -timeToEmitParticles + randomTime;
                }

                if (CameraVelocityInheritance != 0f && cameraPositionChanged && previousCameraPosition != null)
                {
                    var cameraInheritedPositionDelta = CameraVelocityInheritance * (previousCameraPosition.Value - cameraPosition);
                    var cameraInheritedPositionDeltaLength = cameraInheritedPositionDelta.magnitude;
                    commandBuffer.SetComputeVectorParam(m_computeShader, PropertyId_CameraInheritedPositionDelta_CameraInheritedPositionDeltaLength, new Vector4(cameraInheritedPositionDelta.x, cameraInheritedPositionDelta.y, cameraInheritedPositionDelta.z, cameraInheritedPositionDeltaLength));
                }

                if (lastEmitPosition != Vector3.zero)
                {
                    var diff = (emitterPosition - lastEmitPosition) / Time.deltaTime;

                    var systemVelocity = new Vector4(diff.x, diff.y, diff.z, deltaTime);

                    commandBuffer.SetComputeVectorParam(m_computeShader, PropertyId_AdditiveVelocity_DeltaTime, additiveVelocity);
                    commandBuffer.SetComputeVectorParam(m_computeShader, PropertyId_ObjectVelocity_DeltaTimeSinceLastEmission, systemVelocity);
                    commandBuffer.SetComputeVectorParam(m_computeShader, PropertyId_AdditiveVortexVelocity_Duration, additiveVortexVelocity);
                    commandBuffer.SetComputeBufferParam(m_computeShader, m_step1EmitNewParticlesComputeKernelId, PropertyIdTrailState, m_meshTrailStateBuffer);
                    commandBuffer.SetComputeBufferParam(m_computeShader, m_step1EmitNewParticlesComputeKernelId, PropertyIdParticles, m_particlesBuffer);
                    commandBuffer.SetComputeBufferParam(m_computeShader, m_step1EmitNewParticlesComputeKernelId, PropertyIdVortices, m_vorticesBuffer);
                    intParams[3] = m_particleCount;
                    intParams[2] = m_effectiveTrailCount;
                    commandBuffer.SetComputeIntParams(m_computeShader, PropertyId_TurbulenceCount_MaxVortexCount_TrailCount_ParticleCount, intParams);
                    commandBuffer.SetComputeVectorParam(m_computeShader, PropertyId_FaceCamera_FirstParticleIndex, new Vector4(FaceCamera ? 1 : 0, firstParticleIndex, SubSampling, pushTowardsNormals));
                    commandBuffer.SetComputeIntParam(m_computeShader, PropertyIdMaxVortexCount, m_maxVorticesCount);
                    commandBuffer.SetComputeBufferParam(m_computeShader, m_step1EmitNewParticlesComputeKernelId, PropertyIdMeshTrailEmitters, m_emittersBuffer);
                    commandBuffer.SetComputeTextureParam(m_computeShader, m_step1EmitNewParticlesComputeKernelId, PropertyIdMeshTrailLifetimeAdditiveVelocityParameters, m_lifetimeAdditiveVelocityTexture);
                    commandBuffer.SetComputeBufferParam(m_computeShader, m_step1UpdateParticlesComputeKernelId, PropertyIdTrailState, m_meshTrailStateBuffer);
                    commandBuffer.SetComputeBufferParam(m_computeShader, m_step1UpdateParticlesComputeKernelId, PropertyIdParticles, m_particlesBuffer);

                    emitParticles = particlesToEmit > 0;
                    commandBuffer.SetComputeIntParam(m_computeShader, PropertyIdEmitParticles, emitParticles ? 1 : 0);

                    commandBuffer.DispatchCompute(m_computeShader, m_step1EmitNewParticlesComputeKernelId, 1, 1, 1);

                    particleGroupcount = Mathf.CeilToInt(1f * (emitParticles ? m_particleCount : m_totalParticleCount) / ThreadGroupSize);
                    commandBuffer.DispatchCompute(m_computeShader, m_step1UpdateParticlesComputeKernelId, particleGroupcount, 1, 1);
                }
            }
        }

        if (!emitParticles)
        {
            var diff = (m_previousPosition - cameraPosition) / Time.deltaTime;

            var systemVelocity = new Vector4(diff.x, diff.y, diff.z, deltaTime);

            commandBuffer.SetComputeVectorParam(m_computeShader, PropertyId_AdditiveVelocity_DeltaTime, additiveVelocity);
            commandBuffer.SetComputeVectorParam(m_computeShader, PropertyId_ObjectVelocity_DeltaTimeSinceLastEmission, systemVelocity);
            commandBuffer.SetComputeVectorParam(m_computeShader, PropertyId_AdditiveVortexVelocity_Duration, additiveVortexVelocity);
            commandBuffer.SetComputeBufferParam(m_computeShader, m_step1EmitNewParticlesComputeKernelId, PropertyIdTrailState, m_meshTrailStateBuffer);
            commandBuffer.SetComputeBufferParam(m_computeShader, m_step1EmitNewParticlesComputeKernelId, PropertyIdParticles, m_particlesBuffer);
            commandBuffer.SetComputeBufferParam(m_computeShader, m_step1EmitNewParticlesComputeKernelId, PropertyIdVortices, m_vorticesBuffer);
            intParams[3] = m_particleCount;
            intParams[2] = m_effectiveTrailCount;
            commandBuffer.SetComputeIntParams(m_computeShader, PropertyId_TurbulenceCount_MaxVortexCount_TrailCount_ParticleCount, intParams);
            commandBuffer.SetComputeVectorParam(m_computeShader, PropertyId_FaceCamera_FirstParticleIndex, new Vector4(FaceCamera ? 1 : 0, firstParticleIndex, SubSampling, pushTowardsNormals));
            commandBuffer.SetComputeIntParam(m_computeShader, PropertyIdMaxVortexCount, m_maxVorticesCount);
            commandBuffer.SetComputeBufferParam(m_computeShader, m_step1EmitNewParticlesComputeKernelId, PropertyIdMeshTrailEmitters, m_emittersBuffer);
            commandBuffer.SetComputeTextureParam(m_computeShader, m_step1EmitNewParticlesComputeKernelId, PropertyIdMeshTrailLifetimeAdditiveVelocityParameters, m_lifetimeAdditiveVelocityTexture);
            commandBuffer.SetComputeBufferParam(m_computeShader, m_step1UpdateParticlesComputeKernelId, PropertyIdTrailState, m_meshTrailStateBuffer);
            commandBuffer.SetComputeBufferParam(m_computeShader, m_step1UpdateParticlesComputeKernelId, PropertyIdParticles, m_particlesBuffer);

            commandBuffer.DispatchCompute(m_computeShader, m_step1EmitNewParticlesComputeKernelId, 1, 1, 1);

            particleGroupcount = Mathf.CeilToInt(1f * m_totalParticleCount / ThreadGroupSize);
            commandBuffer.DispatchCompute(m_computeShader, m_step1UpdateParticlesComputeKernelId, particleGroupcount, 1, 1);
        }

        commandBuffer.SetComputeVectorParam(m_computeShader, PropertyId_FaceCamera_FirstParticleIndex, new Vector4(FaceCamera ? 1 : 0, firstParticleIndex, SubSampling, pushTowardsNormals));
        commandBuffer.SetComputeBufferParam(m_computeShader, m_step2ComputeKernelId, PropertyIdVortices, m_vorticesBuffer);

        if (emitParticles)
        {
            vorticesGroupcount = Mathf.CeilToInt(1f * m_maxVorticesCount / ThreadGroupSize);
            commandBuffer.DispatchCompute(m_computeShader, m_step2ComputeKernelId, vorticesGroupcount, 1, 1);
        }

        if (m_particleCount > 0)
        {
            commandBuffer.SetComputeBufferParam(m_computeShader, m_step3ComputeKernelId, PropertyIdParticles, m_particlesBuffer);
            commandBuffer.SetComputeBufferParam(m_computeShader, m_step3ComputeKernelId, PropertyIdMeshTrailState, m_meshTrailStateBuffer);
            commandBuffer.SetComputeBufferParam(m_computeShader, m_step3ComputeKernelId, PropertyIdVortices, m_vorticesBuffer);
            commandBuffer.SetComputeBufferParam(m_computeShader, m_step3ComputeKernelId, PropertyIdMeshTrailEmitters, m_emittersBuffer);

            commandBuffer.SetComputeTextureParam(m_computeShader, m_step3ComputeKernelId, PropertyIdMeshTrailLifetimeAdditiveVelocityParameters, m_lifetimeAdditiveVelocityTexture);

            particleGroupcount = Mathf.CeilToInt(1f * (emitParticles ? m_particleCount : m_totalParticleCount) / ThreadGroupSize);
            commandBuffer.DispatchCompute(m_computeShader, m_step3ComputeKernelId, particleGroupcount, 1, 1);
        }

        AllocateSkinningMatricesBuffers();
        UpdateSkinningMatrices(commandBuffer);

        m_materialPropertyBlock.SetBuffer(PropertyIdSkinningMatrices, m_skinningMatricesBuffer);
        Bounds worldSpaceBounds = GetMeshTrailBounds();
        // extent addition include particle width and render as quad opportunity, can be directly defined by user
        {
            Vector3 extents = worldSpaceBounds.extents;
            extents.x *= BoundsExtentsMultiplier.x;
            extents.y *= BoundsExtentsMultiplier.y;
            extents.z *= BoundsExtentsMultiplier.z;
            extents.x = Mathf.Max(extents.x, 0.01f);
            extents.y = Mathf.Max(extents.y, 0.01f);
            extents.z = Mathf.Max(extents.z, 0.01f);

            worldSpaceBounds.extents = extents;
        }
        m_meshTrailBounds = worldSpaceBounds;
    }

    public static void DestroyASAP<T>(ref T obj) where T : UnityEngine.Object
    {
        if (obj)
        {
            var prevObj = obj;
            obj = null;
            if (Application.isPlaying)
            {
                Destroy(prevObj);
            }
            else
            {
                DestroyImmediate(prevObj);
            }
        }
    }

    void RebuildRenderMesh()
    {
        DestroyASAP(ref m_renderMesh);

        m_totalParticleCount = m_effectiveMaxParticleCount * TrailCount;

        // Mesh requires at most 65535 indices and 65535 vertices. For quad rendering we need 6 indices and 4 vertices per particle.
        int maxIndicesCount = (65535 / 6 - 1) * 6;
        int maxVerticesCount = (65535 / 4 - 1) * 4;

        if (RenderAsQuads)
        {
            if (m_totalParticleCount * 6 > maxIndicesCount)
            {
                Debug.LogWarning(string.Format("{0}: The total number of quads is limited to 10,922 (l particle count * trail count). {1} will be used for Render As Quads.", name, maxIndicesCount / 6));
                m_totalParticleCount = maxIndicesCount / 6;
            }

            if (m_totalParticleCount * 4 > maxVerticesCount)
            {
                Debug.LogWarning(string.Format("{0}: The total number of quads is limited to 16,382 (Max particle count * trail count). {1} will be used for Render As Quads.", name, maxVerticesCount / 4));
                m_totalParticleCount = maxVerticesCount / 4;
            }
        }

        m_renderMesh = new Mesh();

        m_renderMesh.hideFlags = HideFlags.DontSave;

        if (RenderAsQuads)
        {
            Vector3[] positions = new Vector3[m_totalParticleCount * 4];
            Vector2[] uv = new Vector2[m_totalParticleCount * 4];
            int[] indices = new int[m_totalParticleCount * 6];

            for (int i = 0; i < m_totalParticleCount; ++i)
            {
                positions[i * 4 + 0] = new Vector3(-0.5f, +0.5f, 0);
                positions[i * 4 + 1] = new Vector3(+0.5f, +0.5f, 0);
                positions[i * 4 + 2] = new Vector3(-0.5f, -0.5f, 0);
                positions[i * 4 + 3] = new Vector3(+0.5f, -0.5f, 0);

                uv[i * 4 + 0] = new Vector2(1, 1);
                uv[i * 4 + 1] = new Vector2(0, 1);
                uv[i * 4 + 2] = new Vector2(1, 0);
                uv[i * 4 + 3] = new Vector2(0, 0);

                indices[i * 6 + 0] = i * 4 + 0;
                indices[i * 6 + 1] = i * 4 + 1;
                indices[i * 6 + 2] = i * 4 + 2;
                indices[i * 6 + 3] = i * 4 + 1;
                indices[i * 6 + 4] = i * 4 + 3;
                indices[i * 6 + 5] = i * 4 + 2;
            }

            m_renderMesh.SetVertices(positions);
            m_renderMesh.SetUVs(0, uv);
            m_renderMesh.SetTriangles(indices, 0);
        }
        else
        {
            int[] indices = new int[m_totalParticleCount];
            for (int i = 0; i < m_totalParticleCount; ++i)
            {
                indices[i] = i;
            }
            m_renderMesh.SetVertices(new Vector3[m_totalParticleCount]);
            m_renderMesh.SetIndices(indices, MeshTopology.Points, 0);
        }

        m_meshTrailBounds = new Bounds();
        m_meshTrailBounds.min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        m_meshTrailBounds.max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        m_meshFilter.sharedMesh = m_renderMesh;

        if (m_materialPropertyBlock != null)
        {
            UpdateMaterialShaderBlock(m_materialPropertyBlock);
        }
    }

    public void Clear()
    {
        m_clear = true;
        m_particleCount = 0;
        m_firstParticleIndex = 0;
    }

    public void Reinitialize()
    {
        m_initialized = false;
    }

    protected void Start()
    {
        m_initialized = false;
    }

    public static void PreloadComputeShader()
    {
        m_computeShader = Resources.Load<ComputeShader>(CommonResources.RESOURCE_PATH + @"Trail/VFXTrailBaking");
    }

    void AllocateSkinningMatricesBuffers()
    {
        int skinningMatricesCount = m_bones == null ? 1 : m_bones.Length;

        if (m_skinningMatricesBuffer != null)
        {
            if (skinningMatricesCount != m_skinningMatricesBuffer.count)
            {
                m_skinningMatricesBuffer.Release();
                m_skinningMatricesBuffer = null;
            }
        }

        if (m_skinningMatricesBuffer == null)
        {
            m_skinningMatricesBuffer = new ComputeBuffer(skinningMatricesCount, Marshal.SizeOf(typeof(Matrix4x4)));
            m_skinningMatricesBufferData = new Matrix4x4[m_skinningMatricesBuffer.count];
        }
    }

    // Curve c of the curves is baked into channel c, over normalized lifetime (0..1) or over 0..maxTime
    static Texture2D CreateAnimatedParametersTexture(AnimationCurve[] curves, int channelCount, TextureWrapMode wrapMode, float maxTime = 1.0f)
    {
        var texture = new Texture2D(AnimatedParametersTextureWidth, 1, TextureFormat.RGBAFloat, false);
        texture.wrapMode = wrapMode;
        texture.hideFlags = HideFlags.DontSave;

        var values = new float[4];
        for (int x = 0; x < AnimatedParametersTextureWidth; ++x)
        {
            float time = maxTime * x / (AnimatedParametersTextureWidth - 1);
            for (int c = 0; c < channelCount; ++c)
            {
                values[c] = curves?[c]?.Evaluate(time) ?? 1.0f;
            }
            texture.SetPixel(x, 0, new Color(values[0], values[1], values[2], values[3]));
        }
        texture.Apply();
        return texture;
    }

    static Texture2D CreateAnimatedParametersTexture(AnimationCurve[] curves, int channelCount, TextureWrapMode wrapMode, out float maxTime)
    {
        maxTime = 0.0f;
        for (int c = 0; c < channelCount; ++c)
        {
            var keys = curves?[c]?.keys;
            maxTime = Mathf.Max(maxTime, keys != null ? keys[keys.Length - 1].time : 1.0f);
        }
        return CreateAnimatedParametersTexture(curves, channelCount, wrapMode, maxTime);
    }

    void RuntimeInitialize()
    {
        m_clear = true;

        DestroyASAP(ref m_renderMesh);
        ReleaseMesh();

        m_runtimeInitialized = true;
        var meshFilter = gameObject.GetComponent<MeshFilter>();
        var skinnedMesh = gameObject.GetComponent<SkinnedMeshRenderer>();

        if (m_meshFilter == null)
        {
            if (meshFilter == null && skinnedMesh == null)
                return;
            m_meshFilter = gameObject.AddComponent<MeshFilter>();
            m_meshFilter.hideFlags = HideFlags.HideAndDontSave;
            if (skinnedMesh != null)
                skinnedMesh.enabled = false;
        }
        m_meshFilter.sharedMesh = null;

        // case SourceMesh != null?? Meaning that we are using a MeshFilter to render the trails via Shader Graph
        if (SourceMesh != null && SourceMesh.sharedMesh != null)
        {
            m_mesh = SourceMesh.sharedMesh;
        }

        if (m_mesh == null && SourceSkinnedMesh != null)
        {
            if (SourceSkinnedMesh.sharedMesh != null)
            {
                m_mesh = LMPoolHelper<Mesh>.GetElement(CreateMeshHandler);
                m_meshIsPooled = true;
                void CreateMeshHandler(Mesh element)
                {
                    element.name = "MeshTrail";
                    SourceSkinnedMesh.BakeMesh(element);
                }

                m_bones = SourceSkinnedMesh.bones;
                m_bindPoses = SourceSkinnedMesh.sharedMesh.bindposes;
            }
        }

        if (m_mesh == null && meshFilter == null && skinnedMesh == null)
        {
            return;
        }
        if (m_meshFilter)
        {
            m_meshFilter.mesh = null;
        }

        m_effectiveTrailCount = TrailCount;
        m_effectiveMaxParticleCount = MaxParticleCount;

        if (m_renderMesh == null)
        {
            RebuildRenderMesh();
        }
        m_meshFilter.sharedMesh = m_renderMesh;

        m_emitters = new List<MeshTrailEmitter>();

        if (skinnedMesh != null)
        {
            InitializeEmitters();
        }
        else
        {
            var emitter = new MeshTrailEmitter { Position = transform.position, SkinningMatrixIndex = 0 };
            m_emitters.Add(emitter);
        }

        var mesh = m_mesh;
        var vertices = mesh.vertices;
        var uv = mesh.uv;
        var colors = mesh.colors;

        float[] weights = GetTrianglesWeight(mesh.triangles, vertices, uv, colors, useVertexColors);

        if (DensityTexture != null)
        {
            mesh.RecalculateNormals();
            var triangles = mesh.triangles;

            float[] normalsWeight = GetNormalsWeight(triangles, vertices, uv);

            for (int i = 0; i < weights.Length; ++i)
            {
                weights[i] *= normalsWeight[i];
            }
        }

        CoreUtils.SetKeyword(Material, "_VFX_LOCAL_SPACE", !skinnedMesh);
        {
            // Replace original animated parameters from component with texture read curves to avoid GC stress
            {
                DestroyASAP(ref m_lifetimeAnimatedParametersTexture);

                AnimationCurve[] animatedParametersCurves = {
                    ScaleOverLifetime ?? AnimationCurve.Linear(0, 1, 1, 1),
                    OpacityOverLifetime ?? AnimationCurve.Linear(0, 1, 1, 1),
                    ColorSaturationOverLifetime ?? AnimationCurve.Linear(0, 1, 1, 1)
                };

                m_lifetimeAnimatedParametersTexture = CreateAnimatedParametersTexture(animatedParametersCurves, 3, TextureWrapMode.Clamp);
            }

            // Replace original animated parameters from component with texture read curves to avoid GC stress
            {
                DestroyASAP(ref m_lifetimeAdditiveVelocityTexture);

                AnimationCurve[] animatedParametersCurves = {
                    AdditiveVelocityXCurve ?? AnimationCurve.Linear(0, 1, 1, 1),
                    AdditiveVelocityYCurve ?? AnimationCurve.Linear(0, 1, 1, 1),
                    AdditiveVelocityZCurve ?? AnimationCurve.Linear(0, 1, 1, 1),
                    AnimationCurve.Linear(0, 1, 1, 1)
                };

                m_lifetimeAdditiveVelocityTexture = CreateAnimatedParametersTexture(animatedParametersCurves, 4, TextureWrapMode.Clamp);
            }

            // Replace original animated parameters from component with texture read curves to avoid GC stress
            {
                DestroyASAP(ref m_initialSpeedAnimatedParametersTexture);
                IsUsingTextureMarker = true;
                var animatedParametersCurves = InitialSpeedToOpacity != null
                    ? new[] { InitialSpeedToOpacity }
                    : null;
                m_initialSpeedAnimatedParametersTexture = CreateAnimatedParametersTexture(animatedParametersCurves, 1, TextureWrapMode.Clamp, out float maxSpeed);
                m_initialSpeedAnimatedParametersMaxSpeed = maxSpeed;
            }

            // Replace original distance parameters from component with texture read curves to avoid GC stress
            {
                DestroyASAP(ref m_distanceAnimatedParametersTexture);
                IsUsingTextureMarker = true;
                var animatedParametersCurves = DistanceToOpacity != null
                    ? new[] { DistanceToOpacity }
                    : null;
                m_distanceAnimatedParametersTexture = CreateAnimatedParametersTexture(animatedParametersCurves, 1, TextureWrapMode.Clamp, out float maxDistance);
                m_distanceAnimatedParametersMaxDistance = maxDistance;
            }
        }

        m_maxVorticesCount = (int)(1.5f * ParticlesPerSecond * Duration);

        if (m_maxVorticesCount == 0)
        {
            m_maxVorticesCount = 1;
        }

        m_particlesBuffer?.Release();
        m_particlesBuffer = new ComputeBuffer(m_effectiveMaxParticleCount * m_effectiveTrailCount, Marshal.SizeOf(typeof(MeshTrailParticle)));

        AllocateSkinningMatricesBuffers();
        
        m_emittersBuffer?.Release();
        m_emittersBuffer = new ComputeBuffer(m_emitters.Count, Marshal.SizeOf(typeof(MeshTrailEmitter)));
        m_emittersBuffer.SetData(m_emitters.ToArray());

        m_meshTrailStateBuffer?.Release();
        m_meshTrailStateBuffer = new ComputeBuffer(m_effectiveTrailCount, Marshal.SizeOf(typeof(MeshTrailState)));
    
        m_turbulencesBuffer?.Release();
        m_turbulencesBuffer = new ComputeBuffer(Turbulences.Length, Marshal.SizeOf(typeof(MeshTrailTurbulence)));
        m_turbulencesBuffer.SetData(Turbulences);

        m_vorticesBuffer?.Release();
        m_vorticesBuffer = new ComputeBuffer(m_maxVorticesCount, Marshal.SizeOf(typeof(MeshTrailVortex)));

        // This is just a stub buffer
        m_vorticesBufferStub?.Release();
        m_vorticesBufferStub = new ComputeBuffer(1, Marshal.SizeOf(typeof(MeshTrailVortex)));

        m_step1EmitNewParticlesComputeKernelId = m_computeShader.FindKernel("EmitNewParticles");
        m_step1UpdateParticlesComputeKernelId = m_computeShader.FindKernel("UpdateParticles");
        m_step2ComputeKernelId = m_computeShader.FindKernel("Step2-UpdateVortexBuffer");
        m_step3ComputeKernelId = m_computeShader.FindKernel("Step3-VerticesUpdate");
        m_clearStateComputeKernelId = m_computeShader.FindKernel("ClearState");
        m_clearParticlesComputeKernelId = m_computeShader.FindKernel("ClearParticles");
        m_clearVorticesComputeKernelId = m_computeShader.FindKernel("ClearVortices");
    }

    void OnDestroy()
    {
        Cleanup();
    }

    // The source mesh is the user's: only a mesh taken from the pool goes back to it
    void ReleaseMesh()
    {
        if (!m_meshIsPooled)
        {
            m_mesh = null;
        }
        m_meshIsPooled = false;
        LMPoolHelper<Mesh>.ReturnElement(ref m_mesh);
    }

    void Cleanup()
    {
        ReleaseMesh();

        var filter = gameObject.GetComponent<MeshFilter>();
        if (filter != null)
        {
            DestroyASAP(ref m_meshFilter);
        }

        DestroyASAP(ref m_renderMesh);
        DestroyASAP(ref m_visualizerMaterial);

        DestroyASAP(ref m_lifetimeAnimatedParametersTexture);
        DestroyASAP(ref m_initialSpeedAnimatedParametersTexture);
        DestroyASAP(ref m_lifetimeAdditiveVelocityTexture);
        DestroyASAP(ref m_distanceAnimatedParametersTexture);

        m_emittersBuffer?.Release();
        m_emittersBuffer = null;
        m_skinningMatricesBuffer?.Release();
        m_skinningMatricesBuffer = null;
        m_meshTrailStateBuffer?.Release();
        m_meshTrailStateBuffer = null;
        m_particlesBuffer?.Release();
        m_particlesBuffer = null;
        m_turbulencesBuffer?.Release();
        m_turbulencesBuffer = null;
        m_vorticesBuffer?.Release();
        m_vorticesBuffer = null;
        m_vorticesBufferStub?.Release();
        m_vorticesBufferStub = null;
    }

    void UpdateSkinningMatrices(CommandBuffer buffer)
    {
        if (m_skinningMatricesBuffer == null || m_skinningMatricesBufferData == null || m_bones == null || m_bindPoses == null)
            return;

        for (int i = 0; i != m_skinningMatricesBuffer.count; ++i)
        {
            m_skinningMatricesBufferData[i] = m_bones[i].localToWorldMatrix * m_bindPoses[i];
        }

        buffer.SetBufferData(m_skinningMatricesBuffer, m_skinningMatricesBufferData);
        m_skinningMatricesBuffer.SetData(m_skinningMatricesBufferData);
    }

    int GetBoneIndexWithLargestWeight(BoneWeight boneWeight)
    {
        if (boneWeight.weight0 >= boneWeight.weight1 && boneWeight.weight0 >= boneWeight.weight2 && boneWeight.weight0 >= boneWeight.weight3)
        {
            return boneWeight.boneIndex0;
        }
        if (boneWeight.weight1 >= boneWeight.weight0 && boneWeight.weight1 >= boneWeight.weight2 && boneWeight.weight1 >= boneWeight.weight3)
        {
            return boneWeight.boneIndex1;
        }
        if (boneWeight.weight2 >= boneWeight.weight0 && boneWeight.weight2 >= boneWeight.weight1 && boneWeight.weight2 >= boneWeight.weight3)
        {
            return boneWeight.boneIndex2;
        }
        return boneWeight.boneIndex3;

    }

    void InitializeEmitters()
    {
        var mesh = SourceSkinnedMesh.sharedMesh;

        int[] triangles = mesh.triangles;
        var vertices = mesh.vertices;
        var uv = mesh.uv;
        var colors = mesh.colors;

        float[] weights = GetTrianglesWeight(triangles, vertices, uv, colors, useVertexColors);

        if (DensityTexture != null)
        {
            mesh.RecalculateNormals();
            var normalsWeight = GetNormalsWeight(triangles, vertices, uv);

            for (int i = 0; i < weights.Length; ++i)
            {
                weights[i] *= normalsWeight[i];
            }
        }

        float minWeight = 0.00001f;

        float maxWeight = 0.0f;
        int bestTriangleIndex = 0;

        //select emit triangle
        for (int i = 0; i < weights.Length; ++i)
        {
            var u = UnityEngine.Random.value;

            if (u < 0.1f)
            {
                if (maxWeight < weights[i])
                {
                    maxWeight = weights[i];
                    bestTriangleIndex = i;
                }
            }
            else
            {
                if (weights[i] < minWeight)
                {
                    continue;
                }
                if (maxWeight < weights[i])
                {
                    maxWeight = weights[i];
                    bestTriangleIndex = i;
                }
            }
        }

        MeshTrailEmitter emitter = default;
        var iBoneWeight = SourceSkinnedMesh.sharedMesh.boneWeights[triangles[bestTriangleIndex * 3 + 0]];
        var jBoneWeight = SourceSkinnedMesh.sharedMesh.boneWeights[triangles[bestTriangleIndex * 3 + 1]];
        var kBoneWeight = SourceSkinnedMesh.sharedMesh.boneWeights[triangles[bestTriangleIndex * 3 + 2]];
        var iBoneIndex = GetBoneIndexWithLargestWeight(iBoneWeight);
        var jBoneIndex = GetBoneIndexWithLargestWeight(jBoneWeight);
        var kBoneIndex = GetBoneIndexWithLargestWeight(kBoneWeight);

        Vector2 emitterUv = default;
        {
            if (UseEngineSkinPose)
            {
                var vertToWorldMatrix0 = SourceSkinnedMesh.localToWorldMatrix * SourceSkinnedMesh.sharedMesh.bindposes[iBoneIndex];
                var vertToWorldMatrix1 = SourceSkinnedMesh.localToWorldMatrix * SourceSkinnedMesh.sharedMesh.bindposes[jBoneIndex];
                var vertToWorldMatrix2 = SourceSkinnedMesh.localToWorldMatrix * SourceSkinnedMesh.sharedMesh.bindposes[kBoneIndex];

                var positionA = vertToWorldMatrix0.MultiplyPoint(vertices[triangles[bestTriangleIndex * 3 + 0]]);
                var positionB = vertToWorldMatrix1.MultiplyPoint(vertices[triangles[bestTriangleIndex * 3 + 1]]);
                var positionC = vertToWorldMatrix2.MultiplyPoint(vertices[triangles[bestTriangleIndex * 3 + 2]]);
                var vertex = (positionA + positionB + positionC) / 3;
                emitter.WorldPosition = vertex;
            }

            {
                var uvA = uv[triangles[bestTriangleIndex * 3 + 0]];
                var uvB = uv[triangles[bestTriangleIndex * 3 + 1]];
                var uvC = uv[triangles[bestTriangleIndex * 3 + 2]];
                emitterUv = (uvA + uvB + uvC) / 3;
            }
        }

        var position =
            vertices[triangles[bestTriangleIndex * 3 + 0]] +
            vertices[triangles[bestTriangleIndex * 3 + 1]] +
            vertices[triangles[bestTriangleIndex * 3 + 2]];
        position /= 3;

        emitter = new MeshTrailEmitter
        {
            Position = position,
            SkinningMatrixIndex = 0,
            Uv = emitterUv,
            WorldPosition = emitter.WorldPosition
        };

        m_emitters.Add(emitter);
    }

    float[] GetNormalsWeight(int[] indices, Vector3[] vertices, Vector2[] uvs)
    {
        float[] weights = new float[indices.Length / 3];
        for (int i = 0; i < indices.Length; i += 3)
        {
            Vector3 posA = vertices[indices[i]];
            Vector3 posB = vertices[indices[i + 1]];
            Vector3 posC = vertices[indices[i + 2]];

            var a = posB - posA;
            var b = posC - posA;
            var normal = Vector3.Cross(a, b).normalized;

            var weightA = DensityTexture.GetPixelBilinear(uvs[indices[i]].x, uvs[indices[i]].y).r;
            var weightB = DensityTexture.GetPixelBilinear(uvs[indices[i + 1]].x, uvs[indices[i + 1]].y).r;
            var weightC = DensityTexture.GetPixelBilinear(uvs[indices[i + 2]].x, uvs[indices[i + 2]].y).r;
            weights[i / 3] = (weightA + weightB + weightC) / 3.0f;

            if (weights[i / 3] == 0.0f || !InverseDensityTexture)
            {
                weights[i / 3] *= Vector3.Dot(normal.normalized, Vector3.up) * 0.5f + 0.5f;
            }
        }
        return weights;
    }

    float[] GetTrianglesWeight(int[] indices, Vector3[] vertices, Vector2[] uvs, Color[] colors, bool useVertexColor = false)
    {
        var weights = new float[indices.Length / 3];
        for (int i = 0; i < indices.Length; i += 3)
        {
            Vector3 posA = vertices[indices[i]];
            Vector3 posB = vertices[indices[i + 1]];
            Vector3 posC = vertices[indices[i + 2]];

            var a = posB - posA;
            var b = posC - posA;
            var normal = Vector3.Cross(a, b).normalized;
            var weight = Vector3.Dot(normal.normalized, Vector3.up) * 0.5f + 0.5f;
            if (useVertexColor && colors != null && colors.Length > 0)
            {
                var wA = colors[indices[i]].r;
                var wB = colors[indices[i + 1]].r;
                var wC = colors[indices[i + 2]].r;
                weight = wA + wB + wC;
                weight = (1 - weight);
            }
            weights[i / 3] = weight;

            if (DensityTexture != null && uvs != null && uvs.Length > 0)
            {
                var wA = DensityTexture.GetPixelBilinear(uvs[indices[i]].x, uvs[indices[i]].y).r;
                var wB = DensityTexture.GetPixelBilinear(uvs[indices[i + 1]].x, uvs[indices[i + 1]].y).r;
                var wC = DensityTexture.GetPixelBilinear(uvs[indices[i + 2]].x, uvs[indices[i + 2]].y).r;
                weight = (wA + wB + wC) / 3.0f;
                if (InverseDensityTexture)
                    weight = 0.1f + 0.9f * (1 - weight);

                weights[i / 3] *= weight;

            }
        }
        return weights;
    }

    [Serializable]
    struct MeshTrailEmitter
    {
        public Vector3 Position;
        public Vector3 LastEmittedParticlePosition;

        public int SkinningMatrixIndex;

        public Vector2 Uv;

        public Vector3 WorldPosition;

        public float DistanceTraveled;
    };

    [Serializable]
    struct MeshTrailParticle
    {
        public Vector3 Position;
        public Vector3 Normal;
        public Vector3 Bitangent;
        public float InitialSpeed;
        public float NormalizedTimeAlive;
        public float DistanceTraveled;
    };

    [Serializable]
    struct MeshTrailVortex
    {
        public Vector3 Position;
        public Vector3 Velocity;
        public float Speed;
        public float Weight;
        public float Lifetime;
        public float TimeAlive;
        public float Size;
    };

    [Serializable]
    public struct MeshTrailTurbulence
    {
        public float Weight;
        public float VortexSize;
        public float VortexSpeed;
        public float VortexLifetime;
        public float VorticesPerSecond;
        public float MinimalSpawnerSpeed;
        public float SpawnerVelocityInheritance;

        public float TimeToSpawn;
    }

    [Serializable]
    struct MeshTrailState
    {
        public Vector3 BoundsMin;
        public Vector3 BoundsMax;
        public uint NextVortexIndex;
        public uint CurrentParticleIndex;
    }

    //==============================

    void OnEnable()
    {
        if (ScaleOverLifetime == null)
        {
            ScaleOverLifetime = AnimationCurve.Linear(0f, 1, 1f, 1);
        }

        if (OpacityOverLifetime == null)
        {
            OpacityOverLifetime = AnimationCurve.Linear(0f, 1, 1f, 1);
        }

        if (ColorSaturationOverLifetime == null)
        {
            ColorSaturationOverLifetime = AnimationCurve.Linear(0f, 1, 1f, 1);
        }

        if (AdditiveVelocityXCurve == null)
        {
            AdditiveVelocityXCurve = AnimationCurve.Linear(0f, 1, 1f, 1);
        }

        if (AdditiveVelocityYCurve == null)
        {
            AdditiveVelocityYCurve = AnimationCurve.Linear(0f, 1, 1f, 1);
        }

        if (AdditiveVelocityZCurve == null)
        {
            AdditiveVelocityZCurve = AnimationCurve.Linear(0f, 1, 1f, 1);
        }

        if (!m_timelineWasInPreview)
        {
            TimelineApi.AddTimelineSampleCallback(TimelineSample);
        }

        OnTimelineStateChanged();
    }

    void OnDisable()
    {
        TimelineApi.RemoveTimelineSampleCallback(TimelineSample);
        m_timelineWasInPreview = false;
    }

    void EnterTimelinePreview()
    {
        TimelineApi.RemoveTimelineSampleCallback(TimelineSample);
        m_timelineWasInPreview = true;
        OnTimelineStateChanged();
    }

    void ExitTimelinePreview()
    {
        PropertyChanged();
        
        TimelineApi.AddTimelineSampleCallback(TimelineSample);
        m_timelineWasInPreview = false;
        OnTimelineStateChanged();
    }

    void OnTimelineStateChanged()
    {
        TimelineApi.SetTrailInTimelinePreview(this, m_timelineWasInPreview);
    }

    public void TimelineSample(float time)
    {
        m_timelineDeltaTime = time - m_previousTimelineSampleTime;
        m_previousTimelineSampleTime = time;
    }

    void ApplyStoredBuffers()
    {
        Simulate(null, m_previousCameraPosition ?? default, m_timelineDeltaTime);
    }

    void StoreBuffers()
    {
        
    }

    void UpdateMeshTrailBoundsCenter()
    {
        for (int iEmitterIndex = m_emitters.Count-1; iEmitterIndex >= 0; --iEmitterIndex)
        {
            var emitter = m_emitters[iEmitterIndex];
            emitter.LastEmittedParticlePosition = emitter.Position;
            m_emitters[iEmitterIndex] = emitter;
        }
    }

    public Bounds GetMeshTrailBounds()
    {
        return m_meshTrailBounds;
    }
}
