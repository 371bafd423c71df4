/*
 * zaldetor-ssm.c - STAND-IN for the maker's native library zaldetor-ssm.dll,
 * which is not available here.
 *
 * This is a plain model written from the C# callers (src/SsmCSide.cs
 * and SsmTypes.cs), not the maker's algorithm. Everything is computed from the
 * inputs: robots are kept by id; the safety radius is
 *   reach + tool extent + (v_human + fastest |joint velocity| * reach) * T_R + C + Z_S;
 * contours are circles around the robot base (merged with accumulated points by
 * convex hull), volumes are prisms given as triangle lists.
 *
 * The licence is ALWAYS refused: zaldetor_licenseValid() returns false and
 * zaldetor_licenseCheck() names no feature. Nothing here can make it valid.
 *
 * Build: gcc -shared -fPIC -O2 -o libzaldetor-ssm.so zaldetor-ssm.c -lm
 * Units: metres, radians, seconds, kilograms. A C# bool is a 4-byte int here.
 * Returned strings and arrays stay owned by the library until the next call.
 */
#define _XOPEN_SOURCE 700
#include <locale.h>
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

#ifndef M_PI
#define M_PI 3.14159265358979323846
#endif

/* ---- structures, laid out like the C# [StructLayout(Sequential)] ones ---- */
typedef struct { double C, Z_S, T_R; } SensorParams;
typedef struct { int pay; } RobotParams;
typedef struct {
    double v_human, bcCoefficient, samplingAngle, precision;
    int resolution2D, resolution3D;
} SSMParams;
typedef struct { char *name; double position; double velocity; } JointState;
typedef struct { double x, y, z, rx, ry, rz; } Pose3d;
typedef struct { double x, y, z; } Point3d;
typedef struct { double x, y; } Point2d;

typedef struct {
    Point3d *points;
    int numPoints;
    double mass;
} Tool;

typedef struct {
    char *id, *type, *urdf, *bc;
    double reach;               /* m, from <maxExtension> (mm) */
    Pose3d pose;
    SSMParams params;
    Tool *tools;
    int numTools;
    JointState *joints;         /* names owned by the robot */
    int numJoints;
    RobotParams robotParams;
} Robot;

/* ---- global state ---- */
static char *g_path = NULL;
static SSMParams g_params = { 1.6, 1.0, 15.0 * M_PI / 180.0, 0.001, 36, 2 };
static Robot **g_robots = NULL;
static int g_numRobots = 0;

static int g_consoleCreated = 0, g_consoleShown = 0;

static char *g_strBuf = NULL;             /* returned strings */
static Point2d *g_contour = NULL;         /* returned contour */
static Point3d *g_volume = NULL;          /* returned volume triangles */

/* ---- small helpers ---- */
static char *dupString(const char *s)
{
    if (s == NULL) s = "";
    size_t n = strlen(s) + 1;
    char *d = malloc(n);
    if (d) memcpy(d, s, n);
    return d;
}

/* Keep a copy of s in the library-owned string buffer and return it. */
static const char *returnString(const char *s)
{
    free(g_strBuf);
    g_strBuf = dupString(s);
    return g_strBuf ? g_strBuf : "";
}

/* "<path>/urdf/<type>.urdf" with every backslash turned into a slash. */
static char *urdfFileName(const char *type)
{
    const char *base = (g_path && g_path[0]) ? g_path : ".";
    size_t n = strlen(base) + strlen(type ? type : "") + 16;
    char *f = malloc(n);
    if (!f) return NULL;
    snprintf(f, n, "%s/urdf/%s.urdf", base, type ? type : "");
    for (char *c = f; *c; c++)
        if (*c == '\\') *c = '/';
    return f;
}

/* Whole file as a string, or NULL. */
static char *readFile(const char *fileName)
{
    FILE *fp = fopen(fileName, "rb");
    if (!fp) return NULL;
    char *text = NULL;
    size_t len = 0, cap = 0, got;
    char chunk[4096];
    while ((got = fread(chunk, 1, sizeof chunk, fp)) > 0) {
        if (len + got + 1 > cap) {
            cap = (len + got + 1) * 2;
            char *t = realloc(text, cap);
            if (!t) { free(text); fclose(fp); return NULL; }
            text = t;
        }
        memcpy(text + len, chunk, got);
        len += got;
    }
    fclose(fp);
    if (!text) text = dupString("");
    else text[len] = '\0';
    return text;
}

/* Reach in m from <maxExtension>VALUE</maxExtension> (VALUE in mm); 0 if absent.
 * Accepts '.' or ',' as decimal separator, whatever the C locale is. */
static double reachFromUrdf(const char *urdf)
{
    const char *tag = "<maxExtension>";
    const char *p = urdf ? strstr(urdf, tag) : NULL;
    if (!p) return 0.0;
    p += strlen(tag);
    char num[64];
    size_t n = 0;
    char dp = localeconv()->decimal_point[0];
    while (*p && *p != '<' && n + 1 < sizeof num) {
        num[n++] = (*p == '.' || *p == ',') ? dp : *p;
        p++;
    }
    num[n] = '\0';
    double v = strtod(num, NULL);
    return isfinite(v) ? v / 1000.0 : 0.0;
}

/* R = Rz(rz) * Ry(ry) * Rx(rx), acting on column vectors. */
static void rotation(const Pose3d *p, double R[3][3])
{
    double cx = cos(p->rx), sx = sin(p->rx);
    double cy = cos(p->ry), sy = sin(p->ry);
    double cz = cos(p->rz), sz = sin(p->rz);
    R[0][0] = cz * cy; R[0][1] = cz * sy * sx - sz * cx; R[0][2] = cz * sy * cx + sz * sx;
    R[1][0] = sz * cy; R[1][1] = sz * sy * sx + cz * cx; R[1][2] = sz * sy * cx - cz * sx;
    R[2][0] = -sy;     R[2][1] = cy * sx;                R[2][2] = cy * cx;
}

/* ---- robots ---- */
static Robot *findRobot(const char *id)
{
    if (!id) return NULL;
    for (int i = 0; i < g_numRobots; i++)
        if (strcmp(g_robots[i]->id, id) == 0) return g_robots[i];
    return NULL;
}

static void clearTools(Robot *r)
{
    for (int i = 0; i < r->numTools; i++) free(r->tools[i].points);
    free(r->tools);
    r->tools = NULL;
    r->numTools = 0;
}

static void clearJoints(Robot *r)
{
    for (int i = 0; i < r->numJoints; i++) free(r->joints[i].name);
    free(r->joints);
    r->joints = NULL;
    r->numJoints = 0;
}

static void freeRobot(Robot *r)
{
    if (!r) return;
    clearTools(r);
    clearJoints(r);
    free(r->id); free(r->type); free(r->urdf); free(r->bc);
    free(r);
}

/* URDF text given, or read from <path>/urdf/<type>.urdf when empty. */
static char *loadUrdf(const char *type, const char *urdf)
{
    if (urdf && urdf[0]) return dupString(urdf);
    char *f = urdfFileName(type);
    char *text = f ? readFile(f) : NULL;
    free(f);
    return text;
}

static double toolExtent(const Robot *r)
{
    double e = 0.0;
    for (int i = 0; i < r->numTools; i++)
        for (int j = 0; j < r->tools[i].numPoints; j++) {
            const Point3d *p = &r->tools[i].points[j];
            double d = sqrt(p->x * p->x + p->y * p->y + p->z * p->z);
            if (d > e) e = d;
        }
    return e;
}

static double collisionRadius(const Robot *r)
{
    return r->reach + toolExtent(r);
}

static double safetyRadius(const Robot *r, const SensorParams *s)
{
    double vJoint = 0.0;
    for (int i = 0; i < r->numJoints; i++)
        if (fabs(r->joints[i].velocity) > vJoint) vJoint = fabs(r->joints[i].velocity);
    double C = s ? s->C : 0.0, Z_S = s ? s->Z_S : 0.0, T_R = s ? s->T_R : 0.0;
    return collisionRadius(r) + (r->params.v_human + vJoint * r->reach) * T_R + C + Z_S;
}

static int sides(const Robot *r)
{
    return r->params.resolution2D < 3 ? 3 : r->params.resolution2D;
}

/* ---- 2D geometry ---- */
static double cross(Point2d o, Point2d a, Point2d b)
{
    return (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);
}

static int cmpPoint2d(const void *pa, const void *pb)
{
    const Point2d *a = pa, *b = pb;
    if (a->x != b->x) return a->x < b->x ? -1 : 1;
    if (a->y != b->y) return a->y < b->y ? -1 : 1;
    return 0;
}

/* Monotone chain. Sorts pts in place; writes the CCW hull (not closed, no
 * collinear points) into hull (room for n+1 points) and returns its size. */
static int convexHull(Point2d *pts, int n, Point2d *hull)
{
    qsort(pts, (size_t)n, sizeof *pts, cmpPoint2d);
    int m = 0;                                  /* remove duplicates */
    for (int i = 0; i < n; i++)
        if (m == 0 || cmpPoint2d(&pts[m - 1], &pts[i]) != 0) pts[m++] = pts[i];
    if (m < 3) {
        memcpy(hull, pts, (size_t)m * sizeof *pts);
        return m;
    }
    int k = 0;
    for (int i = 0; i < m; i++) {               /* lower hull */
        while (k >= 2 && cross(hull[k - 2], hull[k - 1], pts[i]) <= 0) k--;
        hull[k++] = pts[i];
    }
    for (int i = m - 2, t = k + 1; i >= 0; i--) { /* upper hull */
        while (k >= t && cross(hull[k - 2], hull[k - 1], pts[i]) <= 0) k--;
        hull[k++] = pts[i];
    }
    return k - 1;                               /* last point equals the first */
}

static double distToSegment(Point2d p, Point2d a, Point2d b)
{
    double dx = b.x - a.x, dy = b.y - a.y;
    double len2 = dx * dx + dy * dy;
    double t = len2 > 0.0 ? ((p.x - a.x) * dx + (p.y - a.y) * dy) / len2 : 0.0;
    if (t < 0.0) t = 0.0;
    if (t > 1.0) t = 1.0;
    return hypot(p.x - (a.x + t * dx), p.y - (a.y + t * dy));
}

/* ---- debug console ---- */
EXPORT void zaldetor_createDebugConsole(const char *name)
{
    g_consoleCreated = 1;
    g_consoleShown = 1;
    fprintf(stderr, "[zaldetor-ssm stand-in] debug console '%s' created\n", name ? name : "");
}

EXPORT void zaldetor_showDebugConsole(int show)
{
    g_consoleShown = show ? 1 : 0;
    if (g_consoleShown)
        fprintf(stderr, "[zaldetor-ssm stand-in] debug console shown\n");
}

EXPORT void zaldetor_destroyDebugConsole(void)
{
    g_consoleCreated = 0;
    g_consoleShown = 0;
}

/* ---- licence: always refused ---- */
EXPORT int zaldetor_licenseValid(void)
{
    return 0;
}

EXPORT const char *zaldetor_licenseCheck(void)
{
    return returnString("");
}

/* Signature from the machine's host name: name plus an FNV-1a hash of it. */
EXPORT const char *zaldetor_licenseClientSignature(void)
{
    char host[256] = "";
    if (gethostname(host, sizeof host - 1) != 0) strcpy(host, "unknown");
    host[sizeof host - 1] = '\0';
    unsigned long h = 2166136261UL;
    for (const char *c = host; *c; c++) h = ((h ^ (unsigned char)*c) * 16777619UL) & 0xffffffffUL;
    char sig[300];
    snprintf(sig, sizeof sig, "%s-%08lX", host, h);
    return returnString(sig);
}

/* ---- path ---- */
EXPORT void zaldetor_setPath(const char *path)
{
    free(g_path);
    g_path = dupString(path);
}

EXPORT const char *zaldetor_getPath(void)
{
    return returnString(g_path ? g_path : "");
}

/* ---- SSM lifetime ---- */
EXPORT int ssm_init(const SSMParams *params)
{
    if (params) g_params = *params;
    return 1;
}

EXPORT void ssm_done(void)
{
    for (int i = 0; i < g_numRobots; i++) freeRobot(g_robots[i]);
    free(g_robots);
    g_robots = NULL;
    g_numRobots = 0;
    free(g_contour); g_contour = NULL;
    free(g_volume); g_volume = NULL;
    free(g_strBuf); g_strBuf = NULL;
}

EXPORT int ssm_existsType(const char *type)
{
    char *f = urdfFileName(type);
    int ok = f && access(f, R_OK) == 0;
    free(f);
    return ok;
}

/* ---- robots ---- */
EXPORT const char *ssm_createRobot(const char *robotID, const char *type, const char *urdf)
{
    char msg[512];
    if (!robotID || !robotID[0]) return returnString("error: empty robot id");
    if (findRobot(robotID)) {
        snprintf(msg, sizeof msg, "error: robot '%s' already exists", robotID);
        return returnString(msg);
    }
    char *text = loadUrdf(type, urdf);
    if (!text) {
        snprintf(msg, sizeof msg, "error: no URDF given and none found for type '%s'", type ? type : "");
        return returnString(msg);
    }
    Robot *r = calloc(1, sizeof *r);
    Robot **list = realloc(g_robots, (size_t)(g_numRobots + 1) * sizeof *list);
    if (!r || !list) {
        free(r); free(text);
        if (list) g_robots = list;
        return returnString("error: out of memory");
    }
    g_robots = list;
    r->id = dupString(robotID);
    r->type = dupString(type);
    r->urdf = text;
    r->bc = dupString("");
    r->reach = reachFromUrdf(text);
    r->params = g_params;
    r->robotParams.pay = 100;
    g_robots[g_numRobots++] = r;
    return returnString(r->id);
}

EXPORT int ssm_setRobotPose(const char *robotID, const Pose3d *pose)
{
    Robot *r = findRobot(robotID);
    if (!r || !pose) return 0;
    r->pose = *pose;
    return 1;
}

EXPORT int ssm_updateRobot(const char *robotID, const char *type, const char *urdf)
{
    Robot *r = findRobot(robotID);
    if (!r) return 0;
    char *text = loadUrdf(type, urdf);
    if (!text) return 0;
    free(r->type);
    free(r->urdf);
    r->type = dupString(type);
    r->urdf = text;
    r->reach = reachFromUrdf(text);
    return 1;
}

EXPORT int ssm_existsRobot(const char *robotID)
{
    return findRobot(robotID) != NULL;
}

EXPORT int ssm_removeRobot(const char *robotID)
{
    for (int i = 0; robotID && i < g_numRobots; i++)
        if (strcmp(g_robots[i]->id, robotID) == 0) {
            freeRobot(g_robots[i]);
            g_robots[i] = g_robots[--g_numRobots];
            return 1;
        }
    return 0;
}

EXPORT int ssm_resetRobot(const char *robotID)
{
    Robot *r = findRobot(robotID);
    if (!r) return 0;
    clearTools(r);
    clearJoints(r);
    return 1;
}

EXPORT int ssm_setParams(const char *robotID, const SSMParams *params)
{
    Robot *r = findRobot(robotID);
    if (!r || !params) return 0;
    r->params = *params;
    return 1;
}

EXPORT int ssm_setBrakingCharacteristics(const char *robotID, const char *csv)
{
    Robot *r = findRobot(robotID);
    if (!r) return 0;
    free(r->bc);
    r->bc = dupString(csv);
    return 1;
}

EXPORT int ssm_attachTool(const char *robotID, const Point3d *points, int numPoints, double mass)
{
    Robot *r = findRobot(robotID);
    if (!r || numPoints < 0 || (numPoints > 0 && !points)) return 0;
    Tool *list = realloc(r->tools, (size_t)(r->numTools + 1) * sizeof *list);
    if (!list) return 0;
    r->tools = list;
    Tool *t = &r->tools[r->numTools];
    t->points = malloc((size_t)(numPoints > 0 ? numPoints : 1) * sizeof *t->points);
    if (!t->points) return 0;
    if (numPoints > 0) memcpy(t->points, points, (size_t)numPoints * sizeof *points);
    t->numPoints = numPoints;
    t->mass = mass;
    r->numTools++;
    return 1;
}

EXPORT int ssm_detachTool(const char *robotID)
{
    Robot *r = findRobot(robotID);
    if (!r) return 0;
    clearTools(r);
    return 1;
}

EXPORT int ssm_getJoints(const char *robotID, JointState **joints, int *numJoints)
{
    Robot *r = findRobot(robotID);
    if (!r || !joints || !numJoints) return 0;
    *joints = r->joints;
    *numJoints = r->numJoints;
    return 1;
}

EXPORT int ssm_calcSafetyVolume(const char *robotID, const JointState *jointStates, int numJointStates,
                                const RobotParams *robotParams, const SensorParams *sensorParams)
{
    (void)sensorParams;   /* the radius is computed when a contour/volume is asked for */
    Robot *r = findRobot(robotID);
    if (!r || numJointStates <= 0 || !jointStates) return 0;
    JointState *copy = calloc((size_t)numJointStates, sizeof *copy);
    if (!copy) return 0;
    for (int i = 0; i < numJointStates; i++) {
        copy[i].name = dupString(jointStates[i].name);
        copy[i].position = jointStates[i].position;
        copy[i].velocity = jointStates[i].velocity;
    }
    clearJoints(r);
    r->joints = copy;
    r->numJoints = numJointStates;
    if (robotParams) r->robotParams = *robotParams;
    return 1;
}

/* Closed prism of the given radius around the base, from base height to base
 * height + reach, as outward-facing triangles (3 points each), in g_volume. */
static int prismVolume(const Robot *r, double radius, Point3d **points, int *numPoints)
{
    int n = sides(r);
    int count = 12 * n;                          /* n sides x 2, two caps x n */
    Point3d *v = realloc(g_volume, (size_t)count * sizeof *v);
    if (!v) return 0;
    g_volume = v;
    double z0 = r->pose.z, z1 = r->pose.z + r->reach;
    Point3d cb = { r->pose.x, r->pose.y, z0 }, ct = { r->pose.x, r->pose.y, z1 };
    int k = 0;
    for (int i = 0; i < n; i++) {
        double a0 = 2.0 * M_PI * i / n, a1 = 2.0 * M_PI * (i + 1) / n;
        double x0 = r->pose.x + radius * cos(a0), y0 = r->pose.y + radius * sin(a0);
        double x1 = r->pose.x + radius * cos(a1), y1 = r->pose.y + radius * sin(a1);
        Point3d b0 = { x0, y0, z0 }, b1 = { x1, y1, z0 }, t0 = { x0, y0, z1 }, t1 = { x1, y1, z1 };
        v[k++] = b0; v[k++] = b1; v[k++] = t1;   /* side */
        v[k++] = b0; v[k++] = t1; v[k++] = t0;
        v[k++] = cb; v[k++] = b1; v[k++] = b0;   /* bottom cap, facing down */
        v[k++] = ct; v[k++] = t0; v[k++] = t1;   /* top cap, facing up */
    }
    *points = v;
    *numPoints = k;
    return 1;
}

EXPORT int ssm_getCollisionVolume(const char *robotID, Point3d **points, int *numPoints)
{
    Robot *r = findRobot(robotID);
    if (!r || !points || !numPoints) return 0;
    return prismVolume(r, collisionRadius(r), points, numPoints);
}

EXPORT int ssm_getSafetyVolume(const char *robotID, const SensorParams *sensorParams,
                               Point3d **points, int *numPoints)
{
    Robot *r = findRobot(robotID);
    if (!r || !points || !numPoints) return 0;
    return prismVolume(r, safetyRadius(r, sensorParams), points, numPoints);
}

EXPORT int ssm_getSafetyContour(const char *robotID, const SensorParams *sensorParams, const Pose3d *xyPlane,
                                Point2d **points, int *numPoints, const Point2d *pointsAcc, int numPointsAcc)
{
    Robot *r = findRobot(robotID);
    if (!r || !points || !numPoints) return 0;
    if (numPointsAcc < 0 || !pointsAcc) numPointsAcc = 0;

    int n = sides(r);
    int total = n + numPointsAcc;
    Point2d *pts = malloc((size_t)total * sizeof *pts);
    Point2d *out = realloc(g_contour, (size_t)(total + 2) * sizeof *out);
    if (!pts || !out) { free(pts); if (out) g_contour = out; return 0; }
    g_contour = out;

    /* circle in the world, expressed in the plane's frame: Rp^T (p - tp) */
    Pose3d plane = { 0, 0, 0, 0, 0, 0 };
    if (xyPlane) plane = *xyPlane;
    double R[3][3];
    rotation(&plane, R);
    double radius = safetyRadius(r, sensorParams);
    for (int i = 0; i < n; i++) {
        double a = 2.0 * M_PI * i / n;
        double d[3] = { r->pose.x + radius * cos(a) - plane.x,
                        r->pose.y + radius * sin(a) - plane.y,
                        r->pose.z - plane.z };
        pts[i].x = R[0][0] * d[0] + R[1][0] * d[1] + R[2][0] * d[2];
        pts[i].y = R[0][1] * d[0] + R[1][1] * d[1] + R[2][1] * d[2];
    }

    int m;
    if (numPointsAcc > 0) {
        memcpy(pts + n, pointsAcc, (size_t)numPointsAcc * sizeof *pts);
        m = convexHull(pts, total, out);
    } else {
        memcpy(out, pts, (size_t)n * sizeof *pts);
        m = n;
    }
    free(pts);
    if (m > 0) out[m++] = out[0];                /* close the ring */
    *points = out;
    *numPoints = m;
    return 1;
}

/* mode 0 Workspace, 1 Safetyspace. Returns 1 violated, 0 ok, -1 undefined. */
EXPORT int ssm_checkMonitoringVolume(const char *robotID, const SensorParams *sensorParams,
                                     const Point3d *area, int numPoints, int mode)
{
    Robot *r = findRobot(robotID);
    if (!r || (mode != 0 && mode != 1) || numPoints < 3 || !area) return -1;

    Point2d *pts = malloc((size_t)numPoints * sizeof *pts);
    Point2d *hull = malloc((size_t)(numPoints + 1) * sizeof *hull);
    if (!pts || !hull) { free(pts); free(hull); return -1; }
    for (int i = 0; i < numPoints; i++) { pts[i].x = area[i].x; pts[i].y = area[i].y; }
    int m = convexHull(pts, numPoints, hull);
    free(pts);
    if (m < 3) { free(hull); return -1; }       /* fewer than 3 distinct (or collinear) points */

    Point2d base = { r->pose.x, r->pose.y };
    int inside = 1;
    double dist = INFINITY;
    for (int i = 0; i < m; i++) {
        Point2d a = hull[i], b = hull[(i + 1) % m];
        if (cross(a, b, base) < 0.0) inside = 0;  /* hull is CCW; boundary counts as inside */
        double d = distToSegment(base, a, b);
        if (d < dist) dist = d;
    }
    free(hull);

    double radius = safetyRadius(r, sensorParams);
    if (mode == 1)
        return (inside || dist < radius) ? 1 : 0;
    return (!inside || dist < radius) ? 1 : 0;
}
