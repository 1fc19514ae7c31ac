// Stand-in for Unity's GUIUtility: control ids, focus, the copy buffer (kept in memory) and matrix helpers.
namespace UnityEngine
{
    public partial class GUIUtility
    {
        public static int keyboardControl { get; set; }
        public static string systemCopyBuffer { get; set; } = "";

        /// <summary>Rotates what follows about the pivot, given in the current group's coordinates before GUI.matrix.</summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) =>
            AroundPivot(Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, angle)), pivotPoint);

        static void AroundPivot(Matrix4x4 m, Vector2 pivotPoint)
        {
            Vector3 p = GUI.Unclip(pivotPoint);
            GUI.matrix = Matrix4x4.Translate(p) * m * Matrix4x4.Translate(-p) * GUI.matrix;
        }
    }
}
