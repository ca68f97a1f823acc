/* Stand-in for the StreamVIM native plugin (scene streaming, textures, colliders, occlusion culling): each of its 52 entry points does nothing and returns 0/false/NULL. */
#include <stddef.h>
#include <stdint.h>

void SceneBuilder3_FileMap_Delete(void *obj) { }
void *SceneBuilder3_FileMap_Map(void *obj, void *file, int64_t offset, int64_t lenght, uint32_t *baseOffset) { return NULL; }
void *SceneBuilder3_FileMap_New(void) { return NULL; }
void SceneBuilder3_FileMap_UnMap(void *obj) { }
void SceneBuilder3_FileMap_UnMap_Read(void *mem, int64_t offset, void *to, int32_t lenght) { }
void SceneBuilder_CancelTextures(void) { }
void SceneBuilder_Collider_Delete(void *obj) { }
void SceneBuilder_Collider_GetIntersectTriangle(void *obj, void *args) { }
int32_t SceneBuilder_Collider_GetMesh(void *obj, void *args) { return 0; }
float SceneBuilder_Collider_Intersect(void *obj, void *args) { return 0.0f; }
int32_t SceneBuilder_Collider_LoadData(void *obj, void *file, int64_t offset, int32_t lenght) { return 0; }
int32_t SceneBuilder_Collider_Nearest(void *obj, void *args) { return 0; }
void *SceneBuilder_Collider_New(int32_t verticesCount, void *args, int32_t format) { return NULL; }
void SceneBuilder_Collider_SetData(void *obj, void *data, uint32_t offset, int32_t lenght) { }
void SceneBuilder_Collider_UnLoadData(void *obj) { }
int32_t SceneBuilder_CycleBuf_AllocFragmentBuf(void *args, void *result) { return 0; }
int32_t SceneBuilder_CycleBuf_AllocLodBuf(void *args, void *result) { return 0; }
int32_t SceneBuilder_CycleBuf_AllocTextureBuf(int32_t size, void *args) { return 0; }
void SceneBuilder_CycleBuf_FreeFragmentBuf(void *result) { }
void SceneBuilder_CycleBuf_FreeLodBuf(void *result) { }
void SceneBuilder_CycleBuf_FreeTextureBuf(void *args) { }
void SceneBuilder_CycleBuf_Init(void *args) { }
void SceneBuilder_CycleBuf_Reset(void) { }
void SceneBuilder_DeleteTexture(void *native) { }
void *SceneBuilder_FileMap_Map(int32_t indx, void *file, int64_t offset, int64_t lenght, uint32_t *baseOffset) { return NULL; }
void SceneBuilder_FileMap_UnMap(int32_t indx) { }
int32_t SceneBuilder_GetAnsferTexture(int32_t *indx, void **native, int32_t *errorCode) { return 0; }
void *SceneBuilder_GetRenderEventFunc(void) { return NULL; }
int32_t SceneBuilder_GetSupportedTextureFormat(void) { return 0; }
uint64_t SceneBuilder_GetTaskVM(void) { return 0; }
float SceneBuilder_IntersectFragment(void *args) { return 0.0f; }
int32_t SceneBuilder_LoadBvhNodes(void *file, int64_t offset, int32_t lenght, void *args) { return 0; }
int32_t SceneBuilder_LoadFragment(void *mem, int64_t offset, int32_t lenght, void *args, int32_t format) { return 0; }
int32_t SceneBuilder_LoadLod(void *file, int64_t offset, int32_t lenght, void *args, int32_t format) { return 0; }
int32_t SceneBuilder_LoadTexture(void *file, int64_t offset, int32_t lenght, void *args) { return 0; }
void SceneBuilder_MOC_ClearBuffer(void) { }
int32_t SceneBuilder_MOC_Create(int32_t maxVertecsCount, int32_t maxIndexCount) { return 0; }
void SceneBuilder_MOC_DebugDepthImage(void) { }
void SceneBuilder_MOC_Destroy(void) { }
int32_t SceneBuilder_MOC_RenderSurface(int32_t indexOffset, int32_t indexCount) { return 0; }
void SceneBuilder_MOC_SetClipPlane(int32_t index, float a, float b, float c, float d) { }
void SceneBuilder_MOC_SetClipPlanes(int32_t count) { }
void SceneBuilder_MOC_SetMVPMatrix(void *args) { }
void SceneBuilder_MOC_SetNearClipPlane(float dist) { }
void SceneBuilder_MOC_SetResolution(int32_t width, int32_t height) { }
void SceneBuilder_MOC_SetVPMatrix(void *args) { }
int32_t SceneBuilder_MOC_SetVertices(void *data, uint32_t offset, int32_t lenght, int32_t format, int32_t verticesCount, int32_t existBits) { return 0; }
int32_t SceneBuilder_MOC_TestAABB(void *args) { return 0; }
int32_t SceneBuilder_NearestFragment(void *args) { return 0; }
int32_t SceneBuilder_PtrSize(void) { return 0; }
int32_t SceneBuilder_ReadByte(void *data, uint64_t offset) { return 0; }
void SceneBuilder_RequestTexture(int32_t indx, void *args) { }
