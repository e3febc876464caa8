/*
 * Stand-in for the native model runtime that NativeInterface.cs reaches as "__Internal": only the
 * entry points the plug-in calls. It is built as lib__Internal.so next to the managed assemblies.
 *
 * ecdCreateBody reads a plain text model, one record a line ('#' starts a comment):
 *   parameter NAME MIN MAX DEFAULT
 *   bone NAME MODE TARGETJOINT             MODE: 0 physics, 1 animation, 2 static
 *   texture RESOURCEGUID FILENAME
 *   artmesh ID RESOURCEGUID BLEND ORDER OPACITY DRAW DEPTH THRESHOLD MASKS
 *       BLEND: 0 none, 1 normal, 2 add, 3 multiply, 4 screen; DRAW: 1 drawn, 0 not, or a
 *       parameter's name: drawn while its value is above 0;
 *       MASKS: ids of the art meshes that mask this one, comma separated, or -
 *   positions X Y X Y ...                  of the art mesh above
 *   uvs U V U V ...
 *   indices I I I ...
 * Each ecdUpdate turns every art mesh's model positions by the rotation last given to
 * ecdSetAnimationBoneTransform, the quaternion applied to (x, y, 0), keeping x and y.
 * Names are returned without a terminating zero; names passed in are zero-terminated.
 */
#include <ctype.h>
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define NAME_SIZE 128
#define MAX_MASKS 16
#define MAX_MODELS 1024

typedef struct { float x, y, width, height; } Rect;

typedef struct { char name[NAME_SIZE]; float minimum, maximum, initial; } Parameter;
typedef struct { char name[NAME_SIZE]; int mode; char target[NAME_SIZE]; } Bone;
typedef struct { char guid[NAME_SIZE]; char fileName[NAME_SIZE]; } TextureRef;
typedef struct {
	char id[NAME_SIZE], guid[NAME_SIZE], drawParameter[NAME_SIZE];
	int blend, order, draw, maskCount;
	float opacity, depth, threshold;
	char masks[MAX_MASKS][NAME_SIZE];
	float *positions, *uvs;
	int16_t *indices;
	int positionsLength, uvsLength, indicesLength;
} ArtMesh;

typedef struct {
	Parameter *parameters; int parameterCount;
	Bone *bones; int boneCount;
	TextureRef *textures; int textureCount;
	ArtMesh *meshes; int meshCount;
} Body;

typedef struct {
	Body *body;
	float **positions;	/* current positions, one array per art mesh */
	float *values;		/* parameter values */
	float rotation[4];	/* x, y, z, w */
	float neckMatrix[16], modelMatrix[16];
	float elapsedTime;
} Model;

static Model *models[MAX_MODELS];
static int modelCount;
static long long clockTime;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void *grow(void *items, int count, size_t size)
{
	return realloc(items, (count + 1) * size);
}

static void copyName(char *dst, const char *src)
{
	snprintf(dst, NAME_SIZE, "%s", src ? src : "");
}

/* Reads the rest of the line's numbers into a new array; returns how many there were. */
static int readNumbers(char **save, float **out)
{
	int n = 0;
	float *values = NULL;
	for (char *t; (t = strtok_r(NULL, " \t\r", save)) != NULL; n++) {
		values = grow(values, n, sizeof(float));
		values[n] = strtof(t, NULL);
	}
	*out = values;
	return n;
}

static Model *model(int id)
{
	return id >= 0 && id < modelCount ? models[id] : NULL;
}

static ArtMesh *mesh(int id, int index)
{
	Model *m = model(id);
	return m && m->body && index >= 0 && index < m->body->meshCount ? &m->body->meshes[index] : NULL;
}

static int putName(const char *name, unsigned char *out)
{
	int length = (int)strlen(name);
	if (out) memcpy(out, name, length);
	return length;
}

void *ecdCreateBody(const unsigned char *buffer, int length)
{
	Body *body = calloc(1, sizeof(Body));
	char *text = malloc(length + 1), *lineSave = NULL;
	memcpy(text, buffer, length);
	text[length] = 0;
	ArtMesh *last = NULL;
	for (char *line = strtok_r(text, "\n", &lineSave); line; line = strtok_r(NULL, "\n", &lineSave)) {
		char *save = NULL, *kind = strtok_r(line, " \t\r", &save);
		if (!kind || kind[0] == '#') continue;
		if (last && strcmp(kind, "positions") == 0) {
			last->positionsLength = readNumbers(&save, &last->positions);
			continue;
		}
		if (last && strcmp(kind, "uvs") == 0) {
			last->uvsLength = readNumbers(&save, &last->uvs);
			continue;
		}
		if (last && strcmp(kind, "indices") == 0) {
			float *numbers;
			last->indicesLength = readNumbers(&save, &numbers);
			last->indices = malloc((last->indicesLength + 1) * sizeof(int16_t));
			for (int i = 0; i < last->indicesLength; i++) last->indices[i] = (int16_t)numbers[i];
			free(numbers);
			continue;
		}
		char *a = strtok_r(NULL, " \t\r", &save);
#define NEXT strtok_r(NULL, " \t\r", &save)
		if (strcmp(kind, "parameter") == 0) {
			body->parameters = grow(body->parameters, body->parameterCount, sizeof(Parameter));
			Parameter *p = &body->parameters[body->parameterCount++];
			copyName(p->name, a);
			p->minimum = strtof(NEXT, NULL);
			p->maximum = strtof(NEXT, NULL);
			p->initial = strtof(NEXT, NULL);
		} else if (strcmp(kind, "bone") == 0) {
			body->bones = grow(body->bones, body->boneCount, sizeof(Bone));
			Bone *b = &body->bones[body->boneCount++];
			copyName(b->name, a);
			b->mode = atoi(NEXT);
			copyName(b->target, NEXT);
		} else if (strcmp(kind, "texture") == 0) {
			body->textures = grow(body->textures, body->textureCount, sizeof(TextureRef));
			TextureRef *t = &body->textures[body->textureCount++];
			copyName(t->guid, a);
			copyName(t->fileName, NEXT);
		} else if (strcmp(kind, "artmesh") == 0) {
			body->meshes = grow(body->meshes, body->meshCount, sizeof(ArtMesh));
			last = &body->meshes[body->meshCount++];
			memset(last, 0, sizeof(ArtMesh));
			copyName(last->id, a);
			copyName(last->guid, NEXT);
			last->blend = atoi(NEXT);
			last->order = atoi(NEXT);
			last->opacity = strtof(NEXT, NULL);
			char *draw = NEXT;
			last->draw = atoi(draw);
			if (isalpha((unsigned char)*draw)) copyName(last->drawParameter, draw);
			last->depth = strtof(NEXT, NULL);
			last->threshold = strtof(NEXT, NULL);
			char *maskSave = NULL;
			for (char *id = strtok_r(NEXT, ",", &maskSave); id && strcmp(id, "-") != 0 && last->maskCount < MAX_MASKS;
					id = strtok_r(NULL, ",", &maskSave))
				copyName(last->masks[last->maskCount++], id);
		}
#undef NEXT
	}
	free(text);
	return body;
}

/* Model */
int ecdCreateEuclidModel(void)
{
	pthread_mutex_lock(&lock);
	int id = modelCount < MAX_MODELS ? modelCount++ : -1;
	if (id >= 0) {
		models[id] = calloc(1, sizeof(Model));
		models[id]->rotation[3] = 1;
	}
	pthread_mutex_unlock(&lock);
	return id;
}

void ecdInitContext(int id) { (void)id; }

void ecdSetBody(int id, Body *body)
{
	Model *m = model(id);
	if (!m || !body) return;
	m->body = body;
	m->positions = calloc(body->meshCount, sizeof(float *));
	for (int i = 0; i < body->meshCount; i++) {
		size_t size = body->meshes[i].positionsLength * sizeof(float);
		m->positions[i] = malloc(size + 1);
		memcpy(m->positions[i], body->meshes[i].positions, size);
	}
	m->values = calloc(body->parameterCount + 1, sizeof(float));
	for (int i = 0; i < body->parameterCount; i++) m->values[i] = body->parameters[i].initial;
}

void ecdSetClock(long long time) { clockTime = time; }

int ecdUpdate(int id)
{
	pthread_mutex_lock(&lock);
	Model *m = model(id);
	if (m && m->body) {
		float qx = m->rotation[0], qy = m->rotation[1], qz = m->rotation[2], qw = m->rotation[3];
		for (int a = 0; a < m->body->meshCount; a++) {
			ArtMesh *am = &m->body->meshes[a];
			for (int i = 0; i + 1 < am->positionsLength; i += 2) {
				/* v' = v + 2w (q x v) + 2 q x (q x v), with v = (x, y, 0) */
				float x = am->positions[i], y = am->positions[i + 1];
				float tx = 2 * (qy * 0 - qz * y), ty = 2 * (qz * x - qx * 0), tz = 2 * (qx * y - qy * x);
				m->positions[a][i] = x + qw * tx + (qy * tz - qz * ty);
				m->positions[a][i + 1] = y + qw * ty + (qz * tx - qx * tz);
			}
		}
	}
	pthread_mutex_unlock(&lock);
	return m != NULL;
}

int ecdDrawEachLayer(int id)
{
	pthread_mutex_lock(&lock);
	int alive = model(id) != NULL;
	pthread_mutex_unlock(&lock);
	return alive;
}

int ecdRelease(int id)
{
	pthread_mutex_lock(&lock);
	Model *m = model(id);
	if (m) {
		for (int i = 0; m->body && i < m->body->meshCount; i++) free(m->positions[i]);
		free(m->positions);
		free(m->values);
		free(m);
		models[id] = NULL;
	}
	pthread_mutex_unlock(&lock);
	return m != NULL;
}

/* Art meshes */
int ecdGetArtmeshesNum(int id)
{
	Model *m = model(id);
	return m && m->body ? m->body->meshCount : 0;
}

void ecdGetArtmeshInfoLength(int id, int index, int *idLength, int *resourceIdLength)
{
	ArtMesh *am = mesh(id, index);
	*idLength = am ? putName(am->id, NULL) : 0;
	*resourceIdLength = am ? putName(am->guid, NULL) : 0;
}

void ecdGetArtmeshInfo(int id, int index, unsigned char *idName, unsigned char *resourceId)
{
	ArtMesh *am = mesh(id, index);
	if (!am) return;
	putName(am->id, idName);
	putName(am->guid, resourceId);
}

int ecdGetArtmeshSortingOrder(int id, int index) { ArtMesh *am = mesh(id, index); return am ? am->order : 0; }
float ecdGetParameterValue(int id, const char *name);
int ecdGetArtmeshNeedToDraw(int id, int index)
{
	ArtMesh *am = mesh(id, index);
	if (!am) return 0;
	return am->drawParameter[0] ? ecdGetParameterValue(id, am->drawParameter) > 0 : am->draw;
}
float ecdGetArtmeshOpacity(int id, int index) { ArtMesh *am = mesh(id, index); return am ? am->opacity : 0; }
float ecdGetArtmeshDepth(int id, int index) { ArtMesh *am = mesh(id, index); return am ? am->depth : 0; }
int ecdGetArtmeshBlendMode(int id, int index) { ArtMesh *am = mesh(id, index); return am ? am->blend : 0; }
float ecdGetArtmeshStencilThreshold(int id, int index) { ArtMesh *am = mesh(id, index); return am ? am->threshold : 0; }
int ecdGetArtmeshStencilNum(int id, int index) { ArtMesh *am = mesh(id, index); return am ? am->maskCount : 0; }

int ecdGetArtmeshStencilIdLength(int id, int index, int stencilIndex)
{
	ArtMesh *am = mesh(id, index);
	return am && stencilIndex >= 0 && stencilIndex < am->maskCount ? putName(am->masks[stencilIndex], NULL) : 0;
}

void ecdGetArtmeshStencilId(int id, int index, int stencilIndex, unsigned char *out)
{
	ArtMesh *am = mesh(id, index);
	if (am && stencilIndex >= 0 && stencilIndex < am->maskCount) putName(am->masks[stencilIndex], out);
}

int ecdGetArtmeshPositionsLength(int id, int index) { ArtMesh *am = mesh(id, index); return am ? am->positionsLength : 0; }
void *ecdGetArtmeshPositionsPtr(int id, int index) { return mesh(id, index) ? models[id]->positions[index] : NULL; }
int ecdGetArtmeshIndicesLength(int id, int index) { ArtMesh *am = mesh(id, index); return am ? am->indicesLength : 0; }
void *ecdGetArtmeshIndicesPtr(int id, int index) { ArtMesh *am = mesh(id, index); return am ? am->indices : NULL; }
int ecdGetArtmeshUVsLength(int id, int index) { ArtMesh *am = mesh(id, index); return am ? am->uvsLength : 0; }
void *ecdGetArtmeshUVsPtr(int id, int index) { ArtMesh *am = mesh(id, index); return am ? am->uvs : NULL; }

/* The box of the current positions. */
Rect ecdGetArtmeshBounds(int id, int index)
{
	Rect r = { 0, 0, 0, 0 };
	ArtMesh *am = mesh(id, index);
	if (!am || am->positionsLength < 2) return r;
	float *p = models[id]->positions[index], minX = p[0], maxX = p[0], minY = p[1], maxY = p[1];
	for (int i = 2; i + 1 < am->positionsLength; i += 2) {
		minX = fminf(minX, p[i]); maxX = fmaxf(maxX, p[i]);
		minY = fminf(minY, p[i + 1]); maxY = fmaxf(maxY, p[i + 1]);
	}
	r.x = minX; r.y = minY; r.width = maxX - minX; r.height = maxY - minY;
	return r;
}

static TextureRef *texture(int id, const char *resourceId)
{
	Model *m = model(id);
	for (int i = 0; m && m->body && i < m->body->textureCount; i++)
		if (strcmp(m->body->textures[i].guid, resourceId) == 0) return &m->body->textures[i];
	return NULL;
}

int ecdGetArtmeshTextureFileNameLength(int id, const char *resourceId)
{
	TextureRef *t = texture(id, resourceId);
	return t ? putName(t->fileName, NULL) : 0;
}

void ecdGetArtmeshTextureFileName(int id, const char *resourceId, unsigned char *fileName)
{
	TextureRef *t = texture(id, resourceId);
	if (t) putName(t->fileName, fileName);
}

/* Parameters */
static int parameterIndex(Model *m, const char *name)
{
	for (int i = 0; m && m->body && i < m->body->parameterCount; i++)
		if (strcmp(m->body->parameters[i].name, name) == 0) return i;
	return -1;
}

int ecdGetParameterNum(int id)
{
	Model *m = model(id);
	return m && m->body ? m->body->parameterCount : 0;
}

int ecdGetParameterNameLength(int id, int index)
{
	Model *m = model(id);
	return m && m->body && index >= 0 && index < m->body->parameterCount ? putName(m->body->parameters[index].name, NULL) : 0;
}

void ecdGetParameterInfo(int id, int index, unsigned char *name, float *initial, float *minimum, float *maximum)
{
	Model *m = model(id);
	if (!m || !m->body || index < 0 || index >= m->body->parameterCount) return;
	Parameter *p = &m->body->parameters[index];
	putName(p->name, name);
	*initial = p->initial;
	*minimum = p->minimum;
	*maximum = p->maximum;
}

float ecdGetParameterValue(int id, const char *name)
{
	Model *m = model(id);
	int i = parameterIndex(m, name);
	return i < 0 ? 0 : m->values[i];
}

/* Stores value clamped to the parameter's range; returns 0 for an unknown name. */
int ecdSetParameterValue(int id, const char *name, float value)
{
	Model *m = model(id);
	int i = parameterIndex(m, name);
	if (i < 0) return 0;
	Parameter *p = &m->body->parameters[i];
	m->values[i] = fminf(fmaxf(value, p->minimum), p->maximum);
	return 1;
}

/* Bones */
static Bone *bone(int id, int index)
{
	Model *m = model(id);
	return m && m->body && index >= 0 && index < m->body->boneCount ? &m->body->bones[index] : NULL;
}

int ecdGetBonesNum(int id)
{
	Model *m = model(id);
	return m && m->body ? m->body->boneCount : 0;
}

int ecdGetBoneNameLength(int id, int index) { Bone *b = bone(id, index); return b ? putName(b->name, NULL) : 0; }
int ecdGetBoneTargetJointNameLength(int id, int index) { Bone *b = bone(id, index); return b ? putName(b->target, NULL) : 0; }
int ecdGetBoneTargetJointName(int id, int index, unsigned char *target) { Bone *b = bone(id, index); return b ? putName(b->target, target) : 0; }

void ecdGetBoneState(int id, int index, unsigned char *name, int *mode)
{
	Bone *b = bone(id, index);
	if (!b) return;
	putName(b->name, name);
	*mode = b->mode;
}

void ecdSetAnimationBoneTransform(int id, int index, float x, float y, float z, float rx, float ry, float rz, float rw)
{
	Model *m = model(id);
	(void)x; (void)y; (void)z;
	if (!bone(id, index)) return;
	m->rotation[0] = rx; m->rotation[1] = ry; m->rotation[2] = rz; m->rotation[3] = rw;
}

void ecdSetNeckJointMatrix(int id, const float *matrix) { Model *m = model(id); if (m) memcpy(m->neckMatrix, matrix, sizeof m->neckMatrix); }
void ecdSetModelMatrix(int id, const float *matrix) { Model *m = model(id); if (m) memcpy(m->modelMatrix, matrix, sizeof m->modelMatrix); }
void ecdInitializeInformation3D(int id) { (void)id; }
void ecdUpdateInformation3D(int id) { (void)id; }
void ecdSetPhysicsElapsedTime(int id, float elapsedTime) { Model *m = model(id); if (m) m->elapsedTime = elapsedTime; }
