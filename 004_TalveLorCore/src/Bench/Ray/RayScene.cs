/*
 * Defines the fixed sphere scenes that rays are traced against and picks one per round. Four
 * scenes, each a camera (look-from, look-at, field of view) plus spheres, sit in All in the order
 * Tower, Grid, Ring, Stair. At wraps any round index onto that list, and Cycle is its length.
 * Every scene holds 9 spheres counting the ground, 3 of them metal, which are the counts PerScene
 * and MetalsPerScene give.
 */
using System.Numerics;

namespace TalveLor.Core.Bench.Ray;

public static class RayScene
{
    public const int Version = 2;
    public const int PerScene = 9;
    public const int MetalsPerScene = 3;

    static readonly Vector3 Floor = new(0.62f, 0.6f, 0.57f);
    static readonly Vector3 Steel = new(0.82f, 0.8f, 0.78f);
    static readonly Vector3 Pewter = new(0.72f, 0.74f, 0.80f);
    static readonly Vector3 Brass = new(0.80f, 0.72f, 0.55f);
    static readonly Vector3 Teal = new(0.06f, 0.55f, 0.50f);
    static readonly Vector3 Amber = new(0.88f, 0.38f, 0.18f);
    static readonly Vector3 Rose = new(0.75f, 0.20f, 0.30f);
    static readonly Vector3 Indigo = new(0.25f, 0.30f, 0.72f);
    static readonly Vector3 Lemon = new(0.90f, 0.82f, 0.30f);

    /// <summary>
    /// A radius-1000 sphere centred 1000 below the origin, so its top touches y = 0 and it acts as
    /// a nearly flat floor; each scene lists it first.
    /// </summary>
    static Sphere Ground() => new(new Vector3(0, -1000, 0), 1000, Floor, false, 0);

    public static RaySceneDef At(int roundIndex)
    {
        var n = All.Count;
        // The double modulo keeps negative indices in range: with 4 scenes, -1 gives ((-1 % 4) +
        // 4) % 4 = 3 (Stair), and 5 gives 1 (Grid).
        return All[((roundIndex % n) + n) % n];
    }

    public static int Cycle => All.Count;

    static readonly RaySceneDef Tower = new(0, "탑",
        new(0, 1.4f, 4.2f), new(0, .35f, 0), 42f,
        new[]
        {
            Ground(),
            new Sphere(new(0, .75f, 0),    .75f, Steel,  true, .02f),
            new Sphere(new(-1.65f, .5f, .15f), .5f, Teal,   false, 0),
            new Sphere(new(1.65f, .5f, .15f),  .5f, Amber,  false, 0),
            new Sphere(new(-.95f, .35f, -1.35f), .35f, Pewter, true, .18f),
            new Sphere(new(.95f, .35f, -1.35f),  .35f, Brass,  true, .35f),
            new Sphere(new(-.55f, .22f, 1.25f),  .22f,  Rose,  false, 0),
            new Sphere(new(.05f, .18f, 1.55f),   .18f,  Indigo, false, 0),
            new Sphere(new(.62f, .24f, 1.2f),    .24f,  Lemon, false, 0),
        });

    /// <summary>
    /// Lays 8 spheres on a 3×3 grid and skips the middle cell 4: i / 3 picks Z (-1.9, -0.6 or 0.7)
    /// and i % 3 picks X (-1.3, 0 or 1.3), so i = 6 lands at (-1.3, .42, .7) as Brass. h advances
    /// only on non-metal cells, so cells 1, 3, 5, 7 and 8 get the hues in order.
    /// </summary>
    static IEnumerable<Sphere> Cells()
    {
        var hues = new[] { Teal, Amber, Rose, Indigo, Lemon };
        int h = 0;
        var metals = new HashSet<int> { 0, 2, 6 };
        for (int i = 0; i < 9; i++)
        {
            if (i == 4) continue;
            int x = i / 3, z = i % 3;
            bool metal = metals.Contains(i);
            var color = metal
                ? (i == 0 ? Steel : i == 2 ? Pewter : Brass)
                : hues[h++ % hues.Length];
            yield return new Sphere(
                new((z - 1) * 1.3f, 0.42f, (x - 1) * 1.3f - 0.6f), 0.42f,
                color, metal, i == 0 ? 0.04f : 0.22f);
        }
    }

    /// <summary>
    /// Places 8 spheres at 45° steps on a radius-1.55 circle; i = 0, 3 and 6 are metal, and the
    /// other five take each hue once.
    /// </summary>
    static IEnumerable<Sphere> Circle()
    {
        var hues = new[] { Teal, Amber, Rose, Indigo, Lemon };
        int h = 0;
        for (int i = 0; i < 8; i++)
        {
            float a = i * (MathF.PI / 4);
            bool metal = i % 3 == 0 && i < 7;
            var color = metal ? (i == 0 ? Steel : i == 3 ? Pewter : Brass)
                              : hues[h++ % hues.Length];
            yield return new Sphere(
                new(MathF.Cos(a) * 1.55f, 0.45f, MathF.Sin(a) * 1.55f), 0.45f,
                color, metal, i == 0 ? 0.03f : 0.20f);
        }
    }

    /// <summary>
    /// The radius shrinks by .055 per step, from .62 to .235, while the centre moves diagonally
    /// from X = Z = 1.35 to -2.29; Y equals the radius, so each sphere rests on the floor.
    /// </summary>
    static IEnumerable<Sphere> Steps()
    {
        var hues = new[] { Amber, Teal, Lemon, Indigo, Rose };
        int h = 0;
        for (int i = 0; i < 8; i++)
        {
            float r = 0.62f - i * 0.055f;
            bool metal = i is 0 or 3 or 6;
            var color = metal ? (i == 0 ? Steel : i == 3 ? Brass : Pewter)
                              : hues[h++ % hues.Length];
            yield return new Sphere(
                new(1.35f - i * 0.52f, r, 1.35f - i * 0.52f), r,
                color, metal, i == 0 ? 0.05f : 0.24f);
        }
    }

    static RaySceneDef Build(int id, string name, Vector3 from, Vector3 at, float fov,
                             IEnumerable<Sphere> body)
    {
        var all = new List<Sphere> { Ground() };
        all.AddRange(body);
        return new RaySceneDef(id, name, from, at, fov, all);
    }

    static readonly RaySceneDef Grid = Build(1, "격자", new(0, .62f, 4.6f), new(0, .42f, -.6f), 46f, Cells());
    static readonly RaySceneDef Ring = Build(2, "고리", new(0, 1.9f, 3.9f), new(0, .3f, 0),   44f, Circle());
    static readonly RaySceneDef Stair = Build(3, "계단", new(3.5f, 1.5f, 3.5f), new(-.4f, .45f, -.4f), 44f, Steps());

    /// <summary>
    /// Static initialisers run in textual order, so this list must stay below the four scenes it
    /// names or it would hold nulls.
    /// </summary>
    public static readonly IReadOnlyList<RaySceneDef> All = new[] { Tower, Grid, Ring, Stair };

    public static RaySceneDef Default => Tower;
}
