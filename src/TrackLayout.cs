/*
 * Holds the fixed data for every course as static tables that are built when the class is first
 * used. Each course has three parts. The first is an ordered list of TrackNode points, given as x,
 * height, z, width, zone and, on some tube nodes, a roll angle. The second is a boost-pad table of
 * (distance, offsetX) pairs. Some courses also have a jump-mark array or an AirShape, whose Lift
 * turns a distance along the course into a height in metres and whose Loose and Gaps hold distance
 * ranges. Pad, jump and AirShape values are distances along the course rather than coordinates, so
 * they stay the same when nodes move and may then fall on a different stretch of road. Width
 * constants are shared across sections and courses, so changing one changes every list that names
 * it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// The built-in course layouts. Each course is a list of centerline nodes (position, road width,
    /// surface zone and optional roll), a set of boost pads given as distance along the course and
    /// lateral offset, and for some courses jump marks or an AirShape lift/loose profile.
    /// </summary>
    public static class TrackLayout
    {
        /// <summary>
        /// 26 m. Liberty Loop's avenue sections use it, and so do the first six Knife Edge nodes,
        /// Tranquility's two roads and every dust node of Valles Marineris, so changing it resizes
        /// all of those at once.
        /// </summary>
        private const float AvenueWidth = 26f;
        /// <summary>
        /// 15 m, used only by Liberty Loop's first alley run. The west alley writes the same 15 m
        /// as a literal, so changing this constant makes the two alleys differ.
        /// </summary>
        private const float AlleyWidth = 15f;
        /// <summary>
        /// 20 m for the five skyway nodes. Between neighbouring nodes the width steps straight from
        /// the 15 m alley to the 20 m skyway, and then to the 26 m avenue, with no tapering node in
        /// between.
        /// </summary>
        private const float SkywayWidth = 20f;

        /// <summary>
        /// The height value rises from 0 to 5 at the alley exit and peaks at 36 on the skyway. It
        /// is back to 0 by the avenue node at (640, 0, 140). The list ends at (8, 0, -85), about 85
        /// m short of the first node at the origin, which is not repeated at the end.
        /// </summary>
        public static readonly IReadOnlyList<TrackNode> LibertyLoop = new List<TrackNode>
        {
            // the avenue start
            new TrackNode(0f, 0f, 0f, AvenueWidth, TrackZone.Avenue),
            new TrackNode(0f, 0f, 240f, AvenueWidth, TrackZone.Avenue),
            new TrackNode(25f, 0f, 420f, AvenueWidth, TrackZone.Avenue),
            new TrackNode(120f, 0f, 515f, AvenueWidth, TrackZone.Avenue),
            // the first alley run
            new TrackNode(260f, 0f, 525f, AlleyWidth, TrackZone.Alley),
            new TrackNode(360f, 0f, 570f, AlleyWidth, TrackZone.Alley),
            new TrackNode(420f, 0f, 680f, AlleyWidth, TrackZone.Alley),
            new TrackNode(405f, 0f, 800f, AlleyWidth, TrackZone.Alley),
            new TrackNode(480f, 5f, 885f, AlleyWidth, TrackZone.Alley),
            // the skyway — climbs to 36 m and comes back down
            new TrackNode(600f, 18f, 910f, SkywayWidth, TrackZone.Skyway),
            new TrackNode(760f, 30f, 865f, SkywayWidth, TrackZone.Skyway),
            new TrackNode(880f, 36f, 720f, SkywayWidth, TrackZone.Skyway),
            new TrackNode(905f, 32f, 520f, SkywayWidth, TrackZone.Skyway),
            new TrackNode(845f, 18f, 360f, SkywayWidth, TrackZone.Skyway),
            // back down onto the avenue
            new TrackNode(760f, 4f, 240f, AvenueWidth, TrackZone.Avenue),
            new TrackNode(640f, 0f, 140f, AvenueWidth, TrackZone.Avenue),
            // the west alley
            new TrackNode(520f, 0f, 40f, 15f, TrackZone.Alley),
            new TrackNode(420f, 0f, -40f, 15f, TrackZone.Alley),
            new TrackNode(300f, 0f, -120f, 15f, TrackZone.Alley),
            // the avenue home to the finish
            new TrackNode(160f, 0f, -165f, AvenueWidth, TrackZone.Avenue),
            new TrackNode(60f, 0f, -145f, AvenueWidth, TrackZone.Avenue),
            new TrackNode(8f, 0f, -85f, AvenueWidth, TrackZone.Avenue)
        };

        // Boost pads — distance along the course and lateral offset.
        public static readonly (float distance, float offsetX)[] BoostPads =
        {
            (180f, 0f), (560f, -0.4f), (1180f, 0.3f), (1500f, 0f), (1900f, -0.3f), (2500f, 0.35f), (2950f, 0f)
        };

        // -------------------------------------------------------------------- Pacific Blue

        private const float TownWidth = 22f;
        /// <summary>
        /// 16 m for the highway. Two nodes shade it: HighwayWidth - 1f gives 15 m just before the
        /// switchbacks, and HighwayWidth + 2f gives 18 m before the 20 m town node. Changing this
        /// constant moves both of those as well.
        /// </summary>
        private const float HighwayWidth = 16f;
        /// <summary>
        /// 14 m for the eight switchback nodes. With the 15 m node before them, the road narrows 16
        /// → 15 → 14 and opens back to 16 at the node at z = -4000.
        /// </summary>
        private const float NarrowWidth = 14f;
        /// <summary>
        /// 18 m, two metres wider than the highway on either side. Each bridge has exactly two
        /// nodes at this width, held flat at 56 m for the first bridge and 58 m for the second.
        /// </summary>
        private const float BridgeWidth = 18f;

        /// <summary>
        /// The course starts at z = 170 and runs through the origin toward -z. Height starts at 12
        /// m and climbs the ramp and highway to 56 m on the first bridge. It then drops to the 7 m
        /// low point, climbs the switchbacks to 74 m and descends to finish at 12 m again. The ramp
        /// node and the first town-finish node both use a literal 20 m to step between TownWidth
        /// (22) and HighwayWidth (16).
        /// </summary>
        public static readonly IReadOnlyList<TrackNode> PacificBlue = new List<TrackNode>
        {
            // the town start
            new TrackNode(0f, 12f, 170f, TownWidth, TrackZone.Town),
            new TrackNode(0f, 12f, 0f, TownWidth, TrackZone.Town),
            new TrackNode(-15f, 13f, -200f, TownWidth, TrackZone.Town),
            // the ramp up onto the highway
            new TrackNode(-60f, 16f, -370f, 20f, TrackZone.Town),
            new TrackNode(-130f, 24f, -520f, HighwayWidth, TrackZone.Highway),
            new TrackNode(-160f, 32f, -700f, HighwayWidth, TrackZone.Highway),
            new TrackNode(-120f, 40f, -870f, HighwayWidth, TrackZone.Highway),
            new TrackNode(-170f, 46f, -1030f, HighwayWidth, TrackZone.Highway),
            new TrackNode(-250f, 50f, -1130f, HighwayWidth, TrackZone.Highway),
            new TrackNode(-240f, 52f, -1270f, HighwayWidth, TrackZone.Highway),
            new TrackNode(-150f, 54f, -1380f, HighwayWidth, TrackZone.Highway),
            // the first bridge
            new TrackNode(-120f, 56f, -1460f, BridgeWidth, TrackZone.Bridge),
            new TrackNode(-115f, 56f, -1700f, BridgeWidth, TrackZone.Bridge),
            // back onto the highway and down toward the low point
            new TrackNode(-150f, 55f, -1800f, HighwayWidth, TrackZone.Highway),
            new TrackNode(-240f, 50f, -1920f, HighwayWidth, TrackZone.Highway),
            new TrackNode(-310f, 42f, -2040f, HighwayWidth, TrackZone.Highway),
            new TrackNode(-310f, 32f, -2210f, HighwayWidth, TrackZone.Highway),
            new TrackNode(-240f, 22f, -2350f, HighwayWidth, TrackZone.Highway),
            // the low point at 7 m
            new TrackNode(-270f, 12f, -2490f, HighwayWidth, TrackZone.Highway),
            new TrackNode(-360f, 7f, -2560f, HighwayWidth, TrackZone.Highway),
            new TrackNode(-410f, 7f, -2660f, HighwayWidth, TrackZone.Highway),
            new TrackNode(-380f, 8f, -2760f, HighwayWidth, TrackZone.Highway),
            new TrackNode(-340f, 12f, -2860f, HighwayWidth, TrackZone.Highway),
            new TrackNode(-260f, 22f, -2950f, HighwayWidth - 1f, TrackZone.Highway),
            // the narrow switchbacks up to 74 m
            new TrackNode(-230f, 34f, -3080f, NarrowWidth, TrackZone.Highway),
            new TrackNode(-300f, 46f, -3180f, NarrowWidth, TrackZone.Highway),
            new TrackNode(-380f, 58f, -3260f, NarrowWidth, TrackZone.Highway),
            new TrackNode(-440f, 66f, -3370f, NarrowWidth, TrackZone.Highway),
            new TrackNode(-350f, 72f, -3520f, NarrowWidth, TrackZone.Highway),
            new TrackNode(-290f, 74f, -3640f, NarrowWidth, TrackZone.Highway),
            new TrackNode(-320f, 72f, -3790f, NarrowWidth, TrackZone.Highway),
            new TrackNode(-420f, 66f, -3880f, NarrowWidth, TrackZone.Highway),
            new TrackNode(-480f, 60f, -4000f, HighwayWidth, TrackZone.Highway),
            // the second bridge
            new TrackNode(-470f, 58f, -4090f, BridgeWidth, TrackZone.Bridge),
            new TrackNode(-460f, 58f, -4260f, BridgeWidth, TrackZone.Bridge),
            new TrackNode(-490f, 56f, -4360f, HighwayWidth, TrackZone.Highway),
            // the long winding descent
            new TrackNode(-580f, 50f, -4460f, HighwayWidth, TrackZone.Highway),
            new TrackNode(-640f, 42f, -4620f, HighwayWidth, TrackZone.Highway),
            new TrackNode(-610f, 36f, -4790f, HighwayWidth, TrackZone.Highway),
            new TrackNode(-640f, 32f, -4960f, HighwayWidth, TrackZone.Highway),
            new TrackNode(-730f, 30f, -5060f, HighwayWidth, TrackZone.Highway),
            new TrackNode(-800f, 34f, -5200f, HighwayWidth, TrackZone.Highway),
            new TrackNode(-790f, 40f, -5380f, HighwayWidth, TrackZone.Highway),
            new TrackNode(-720f, 44f, -5520f, HighwayWidth, TrackZone.Highway),
            new TrackNode(-740f, 40f, -5700f, HighwayWidth, TrackZone.Highway),
            new TrackNode(-830f, 32f, -5820f, HighwayWidth, TrackZone.Highway),
            new TrackNode(-900f, 24f, -5980f, HighwayWidth, TrackZone.Highway),
            // the last S-curves down into town
            new TrackNode(-960f, 20f, -6130f, HighwayWidth, TrackZone.Highway),
            new TrackNode(-1010f, 18f, -6300f, HighwayWidth, TrackZone.Highway),
            new TrackNode(-970f, 16f, -6460f, HighwayWidth + 2f, TrackZone.Highway),
            // the town finish
            new TrackNode(-990f, 14f, -6620f, 20f, TrackZone.Town),
            new TrackNode(-1000f, 12f, -6800f, TownWidth, TrackZone.Town),
            new TrackNode(-1005f, 12f, -7100f, TownWidth, TrackZone.Town),
            new TrackNode(-1010f, 12f, -7300f, TownWidth, TrackZone.Town)
        };

        /// <summary>
        /// Distances are ascending. The last pair sits either side of the rollers in
        /// PacificBlueAir. 6600 is 10 m before its loose range starts at 6610. 6880 comes after the
        /// last bump ends at 6865 but still lies inside the loose range, which runs to 6900.
        /// </summary>
        public static readonly (float distance, float offsetX)[] PacificBlueBoostPads =
        {
            (250f, 0f), (650f, -0.3f),   // through town and up the ramp
            (1700f, 0f),                 // off the first bridge
            (2080f, 0.3f),               // down toward the low point
            (2900f, 0f),                 // into the switchbacks
            (4660f, 0f), (5500f, -0.3f), // the long descent
            (6600f, 0f), (6880f, 0.3f)   // around the rollers
        };

        // Rollers on the final stretch: 60 m cosine bumps, 2 m high, 90 m apart.
        private static readonly float[] PacificBlueRollers = { 6655f, 6745f, 6835f };
        /// <summary>
        /// Full length of one bump along the course. Lift treats each listed roller value as the
        /// bump's centre and spans 30 m either side, so the roller at 6655 covers 6625 to 6685.
        /// With 90 m between centres this leaves 30 m of flat road between bumps; a length above 90
        /// would make neighbouring spans overlap.
        /// </summary>
        private const float RollerLength = 60f;
        /// <summary>
        /// Peak height in metres. The factor 0.5 × (1 − cos) runs 0 → 1 → 0 across a bump, so each
        /// bump tops out at exactly RollerHeight at its centre.
        /// </summary>
        private const float RollerHeight = 2f;

        /// <summary>
        /// Only Lift and Loose are set here. Lift maps a distance d along the course to a height in
        /// metres that is non-zero only inside the three roller spans, 6625–6685, 6715–6775 and
        /// 6805–6865.
        /// </summary>
        public static readonly AirShape PacificBlueAir = new AirShape
        {
            Lift = d =>
            {
                // Rollers are tested in list order, and the first one whose span contains d
                // decides the height. The 60 m spans are shorter than the 90 m spacing, so at most
                // one can match and order does not matter. If spans ever overlapped, the earlier
                // roller alone would win rather than the heights adding up.
                foreach (var start in PacificBlueRollers)
                {
                    // Normalises d into the bump: u = 0.5 at the roller centre, 0 at centre − 30 m
                    // and 1 at centre + 30 m. Example for the roller at 6655: d = 6640 gives u =
                    // (−15 / 60) + 0.5 = 0.25.
                    float u = (d - start) / RollerLength + 0.5f;
                    // The strict bounds skip d exactly at a bump edge, where the formula gives 0
                    // anyway. For the roller at 6655, u = 0.25 gives 2 × 0.5 × (1 − cos 90°) = 1
                    // m, and u = 0.5 gives 2 × 0.5 × (1 − cos 180°) = 2 m. The slope is zero at
                    // both ends, so each bump joins the flat road without a corner.
                    if (u > 0f && u < 1f) return RollerHeight * 0.5f * (1f - Mathf.Cos(u * Mathf.PI * 2f));
                }
                // Reached for any d outside all three spans. Examples are 6700, which lies in the
                // flat 30 m between the bumps at 6655 and 6745, and any distance before 6625 or
                // after 6865.
                return 0f;
            },
            // the loose zone spans the rollers
            Loose = new[] { (6610f, 6900f) },
        };

        // ------------------------------------------------------------------- Ocean Drive

        private const float BoulevardWidth = 24f;
        /// <summary>
        /// 20 m, used both for the causeway nodes and for the four bridge nodes that rise to 20 m.
        /// The causeway and the bridge therefore share one width and change together.
        /// </summary>
        private const float CausewayWidth = 20f;
        /// <summary>
        /// 18 m for the winding middle of the beachfront drive. The beachfront opens at 22 m, steps
        /// to 20 m and then to this 18 m, and widens back to 20 m for its last two nodes.
        /// </summary>
        private const float DriveWidth = 18f;

        /// <summary>
        /// The course starts at z = -1160 and runs toward +z. Every avenue node sits at height 2,
        /// the causeway at 3 to 4, and the bridge nodes climb to 20 m and come back down to 4. The
        /// drawbridge in OceanDriveAir is not part of these node heights; its rise comes from that
        /// Lift function alone.
        /// </summary>
        public static readonly IReadOnlyList<TrackNode> OceanDrive = new List<TrackNode>
        {
            // the avenue
            new TrackNode(0f, 2f, -1160f, BoulevardWidth, TrackZone.Avenue),
            new TrackNode(0f, 2f, -1000f, BoulevardWidth, TrackZone.Avenue),
            new TrackNode(30f, 2f, -760f, BoulevardWidth, TrackZone.Avenue),
            new TrackNode(-40f, 2f, -560f, BoulevardWidth, TrackZone.Avenue),
            new TrackNode(-20f, 2f, -380f, 22f, TrackZone.Avenue),
            new TrackNode(60f, 2f, -250f, 22f, TrackZone.Avenue),
            new TrackNode(40f, 2f, -80f, 22f, TrackZone.Avenue),
            new TrackNode(120f, 2f, 40f, 22f, TrackZone.Avenue),
            // the causeway
            new TrackNode(260f, 3f, 100f, CausewayWidth, TrackZone.Causeway),
            new TrackNode(500f, 4f, 125f, CausewayWidth, TrackZone.Causeway),
            // the bridge, rising to 20 m
            new TrackNode(740f, 10f, 112f, CausewayWidth, TrackZone.Bridge),
            new TrackNode(950f, 20f, 100f, CausewayWidth, TrackZone.Bridge),
            new TrackNode(1160f, 20f, 104f, CausewayWidth, TrackZone.Bridge),
            new TrackNode(1370f, 10f, 118f, CausewayWidth, TrackZone.Bridge),
            new TrackNode(1580f, 4f, 150f, CausewayWidth, TrackZone.Causeway),
            // the far causeway
            new TrackNode(1760f, 3f, 240f, CausewayWidth, TrackZone.Causeway),
            new TrackNode(1930f, 3f, 170f, CausewayWidth, TrackZone.Causeway),
            new TrackNode(2100f, 3f, 40f, CausewayWidth, TrackZone.Causeway),
            new TrackNode(2300f, 3f, 0f, CausewayWidth, TrackZone.Causeway),
            new TrackNode(2480f, 3f, 90f, CausewayWidth, TrackZone.Causeway),
            new TrackNode(2620f, 3f, 200f, CausewayWidth, TrackZone.Causeway),
            new TrackNode(2800f, 3f, 180f, CausewayWidth, TrackZone.Causeway),
            // the beachfront drive
            new TrackNode(2960f, 2f, 140f, 22f, TrackZone.Beachfront),
            new TrackNode(3110f, 2f, 120f, 20f, TrackZone.Beachfront),
            new TrackNode(3230f, 2f, 220f, DriveWidth, TrackZone.Beachfront),
            new TrackNode(3250f, 2f, 430f, DriveWidth, TrackZone.Beachfront),
            new TrackNode(3200f, 2f, 600f, DriveWidth, TrackZone.Beachfront),
            new TrackNode(3270f, 2f, 760f, DriveWidth, TrackZone.Beachfront),
            new TrackNode(3240f, 2f, 1000f, DriveWidth, TrackZone.Beachfront),
            new TrackNode(3300f, 2f, 1180f, DriveWidth, TrackZone.Beachfront),
            new TrackNode(3260f, 2f, 1420f, DriveWidth, TrackZone.Beachfront),
            new TrackNode(3310f, 2f, 1680f, DriveWidth, TrackZone.Beachfront),
            new TrackNode(3345f, 2f, 1940f, 20f, TrackZone.Beachfront),
            new TrackNode(3350f, 2f, 2250f, 20f, TrackZone.Beachfront)
        };

        /// <summary>
        /// Distances are ascending. The pads at 2000 and 2400 lie outside the drawbridge's loose
        /// range of 2020 to 2260, at 30 m before the near hinge and 256 m past the far hinge.
        /// Neither pad therefore sits on a leaf of the drawbridge.
        /// </summary>
        public static readonly (float distance, float offsetX)[] OceanDriveBoostPads =
        {
            (300f, 0f), (900f, 0.3f), (1500f, 0f),   // the avenue and out the causeway
            (2000f, -0.3f), (2400f, 0.3f),           // around the drawbridge
            (3300f, 0f),
            (4400f, 0f), (5000f, -0.3f), (5600f, 0.3f)
        };

        // the drawbridge geometry along the course
        public const float DrawbridgeHinge = 2030f;
        /// <summary>
        /// The lip sits 45 m past the hinge, so the near leaf climbs DrawbridgeRaise over 45 m, a
        /// slope of 5 / 45, about 0.11 m per metre.
        /// </summary>
        public const float DrawbridgeLip = 2075f;
        /// <summary>
        /// The flat top runs from the lip at 2075 to this far tip at 2099, 24 m held at full raise.
        /// At d = 2075 exactly, Lift takes the flat branch and returns 5, so the ramp and the top
        /// meet without a step.
        /// </summary>
        public const float DrawbridgeFarTip = 2099f;
        /// <summary>
        /// The far hinge lies 45 m past the far tip, mirroring the near leaf, and Lift returns 0
        /// from here on. The Gaps range 2075.5–2098.5 and the Loose range 2020–2260 are written as
        /// literals, so moving these constants does not move those ranges.
        /// </summary>
        public const float DrawbridgeFarHinge = 2144f;
        /// <summary>
        /// Height in metres at the top of both leaves. At d = 2052.5, halfway up the near leaf,
        /// Lift gives 5 × 22.5 / 45 = 2.5. At d = 2121.5, halfway down the far leaf, it gives 5 ×
        /// (2144 − 2121.5) / 45 = 2.5.
        /// </summary>
        public const float DrawbridgeRaise = 5f;

        // The bascule as an AirShape: the near leaf rises 5 m from its hinge to the lip, the deck holds
        // at that height to the far tip, and the far leaf falls back to the far hinge. The strip between
        // the two leaves is a gap.
        public static readonly AirShape OceanDriveAir = new AirShape
        {
            Lift = d => (d <= DrawbridgeHinge || d >= DrawbridgeFarHinge) ? 0f
                : d < DrawbridgeLip ? DrawbridgeRaise * (d - DrawbridgeHinge) / (DrawbridgeLip - DrawbridgeHinge)
                : d <= DrawbridgeFarTip ? DrawbridgeRaise
                : DrawbridgeRaise * (DrawbridgeFarHinge - d) / (DrawbridgeFarHinge - DrawbridgeFarTip),
            Loose = new[] { (2020f, 2260f) },
            Gaps = new[] { (2075.5f, 2098.5f) },   // the spacer strip between the two leaves
        };

        // ---------------------------------------------------------------- Bourbon Street

        private const float CanalWidth = 26f;
        /// <summary>
        /// 15 m, the same value that Bourbon Street writes as a literal on its six alley nodes.
        /// </summary>
        private const float QuarterWidth = 15f;
        /// <summary>
        /// 22 m, used only for the last riverfront node, which widens from the 20 m riverfront
        /// before it. The three return-avenue nodes write the same 22 as a literal.
        /// </summary>
        private const float EsplanadeWidth = 22f;
        /// <summary>
        /// 20 m for every riverfront node except the last.
        /// </summary>
        private const float RiverfrontWidth = 20f;

        /// <summary>
        /// Every node sits at height 0, so the level crossing's rise exists only in
        /// BourbonStreetAir. Widths run 26 on the start avenue, 15 in the alleys, 22 back on the
        /// avenue, 20 on the riverfront and 22 at the final node. The last node at (0, 0, -160)
        /// ends 110 m from the first at (0, 0, -50).
        /// </summary>
        public static readonly IReadOnlyList<TrackNode> BourbonStreet = new List<TrackNode>
        {
            // the wide avenue start
            new TrackNode(0f, 0f, -50f, CanalWidth, TrackZone.Avenue),
            new TrackNode(10f, 0f, 120f, CanalWidth, TrackZone.Avenue),
            new TrackNode(0f, 0f, 300f, CanalWidth, TrackZone.Avenue),
            // the alleys
            new TrackNode(60f, 0f, 390f, 15f, TrackZone.Alley),
            new TrackNode(250f, 0f, 410f, 15f, TrackZone.Alley),
            new TrackNode(420f, 0f, 400f, 15f, TrackZone.Alley),
            new TrackNode(520f, 0f, 430f, 15f, TrackZone.Alley),
            new TrackNode(640f, 0f, 410f, 15f, TrackZone.Alley),
            new TrackNode(840f, 0f, 420f, 15f, TrackZone.Alley),
            // back onto the avenue
            new TrackNode(930f, 0f, 340f, 22f, TrackZone.Avenue),
            new TrackNode(940f, 0f, 150f, 22f, TrackZone.Avenue),
            new TrackNode(900f, 0f, 0f, 22f, TrackZone.Avenue),
            // the riverfront
            new TrackNode(790f, 0f, -70f, RiverfrontWidth, TrackZone.Riverfront),
            new TrackNode(600f, 0f, -95f, RiverfrontWidth, TrackZone.Riverfront),
            new TrackNode(450f, 0f, -65f, RiverfrontWidth, TrackZone.Riverfront),
            new TrackNode(300f, 0f, -95f, RiverfrontWidth, TrackZone.Riverfront),
            new TrackNode(170f, 0f, -150f, RiverfrontWidth, TrackZone.Riverfront),
            new TrackNode(70f, 0f, -200f, RiverfrontWidth, TrackZone.Riverfront),
            new TrackNode(0f, 0f, -160f, EsplanadeWidth, TrackZone.Riverfront)
        };

        /// <summary>
        /// Distances are ascending. The pad at 2100 comes before the crossing's loose range starts
        /// at 2250, and the pad at 2400 comes after it ends at 2390. No pad therefore lies on the
        /// crossing ramp, which runs from 2270 to 2336.
        /// </summary>
        public static readonly (float distance, float offsetX)[] BourbonStreetBoostPads =
        {
            (150f, 0f),
            (700f, -0.3f), (1100f, 0.3f),
            (1600f, 0f), (2100f, 0f),
            (2400f, -0.3f)
        };

        // the level crossing: the road eases up to the crown over the tracks, holds, then falls back
        // to street level.
        public const float RailCrossingUp = 2270f;     // d where the climb starts
        /// <summary>
        /// Top of the climb. The climb covers 40 m from 2270 to 2310 with a quadratic ease, so the
        /// road starts flat and steepens toward the crown.
        /// </summary>
        public const float RailCrossingTop = 2310f;    // flat crown spans 2310–2316
        /// <summary>
        /// End of the 6 m crown, after which the road falls linearly over 20 m. The descent's
        /// slope, 2.5 / 20 = 0.125 m per metre, equals the climb's slope on reaching the crown, 2 ×
        /// 2.5 / 40 = 0.125.
        /// </summary>
        public const float RailCrossingDown = 2316f;   // d where the descent starts
        /// <summary>
        /// Foot of the descent. Lift returns 0 from here on, 66 m after the climb began.
        /// </summary>
        public const float RailCrossingFoot = 2336f;   // back to street level
        /// <summary>
        /// Crown height in metres, reached at 2310 and held to 2316.
        /// </summary>
        public const float RailCrossingHeight = 2.5f;  // m at the crown

        /// <summary>
        /// Lift works in four cases by distance d. Outside (2270, 2336) it returns 0. On the climb
        /// it returns RailCrossingHeight × t² with t = (d − 2270) / 40; for example, d = 2290 gives
        /// t = 0.5 and 2.5 × 0.25 = 0.625 m. Across the crown it returns 2.5, and on the descent it
        /// is linear, so d = 2326 gives 2.5 × 10 / 20 = 1.25 m. The loose range starts 20 m before
        /// the climb and ends 54 m after the foot.
        /// </summary>
        public static readonly AirShape BourbonStreetAir = new AirShape
        {
            Lift = d => (d <= RailCrossingUp || d >= RailCrossingFoot) ? 0f
                : d < RailCrossingTop ? RailCrossingHeight * ((d - RailCrossingUp) / (RailCrossingTop - RailCrossingUp)) * ((d - RailCrossingUp) / (RailCrossingTop - RailCrossingUp))
                : d <= RailCrossingDown ? RailCrossingHeight
                : RailCrossingHeight * (RailCrossingFoot - d) / (RailCrossingFoot - RailCrossingDown),
            Loose = new[] { (2250f, 2390f) }
        };

        // ------------------------------------------------- The Strip

        private const float StripWidth = 30f;
        /// <summary>
        /// One mile in metres. TheStrip's node at 2414.016 lies exactly 1.5 × DragMile past the
        /// line at z = 0, and its runoff node 700 m beyond that. BayouBog and TheBelt place nodes
        /// at the same two values, but all three courses write them as literals rather than from
        /// this constant.
        /// </summary>
        private const float DragMile = 1609.344f;

        // (0,0) at the line; the race runs +z.
        public static readonly IReadOnlyList<TrackNode> TheStrip = new List<TrackNode>
        {
            new TrackNode(0f, 0f, -150f, StripWidth, TrackZone.Avenue),     // wind-up
            new TrackNode(0f, 0f, 0f, StripWidth, TrackZone.Avenue),        // the line
            new TrackNode(0f, 0f, 600f, StripWidth, TrackZone.Avenue),
            new TrackNode(0f, 0f, 1200f, StripWidth, TrackZone.Avenue),
            new TrackNode(0f, 0f, 1800f, StripWidth, TrackZone.Avenue),
            new TrackNode(0f, 0f, 2414.016f, StripWidth, TrackZone.Avenue),
            new TrackNode(0f, 0f, 3114.016f, StripWidth, TrackZone.Avenue)  // runoff
        };

        /// <summary>
        /// Empty, not null. System.Array.Empty returns a shared zero-length array, so a loop over
        /// the pads runs zero times.
        /// </summary>
        public static readonly (float distance, float offsetX)[] TheStripBoostPads = System.Array.Empty<(float, float)>();

        // ------------------------------------------------ Canyon Rapids — the river run

        private const float KnifeEdgeWidth = 16f;

        /// <summary>
        /// Height falls steadily from 60.5 m to 0 along the river, by under a metre per node on the
        /// 30 m River stretches. Each set of rapids narrows to 22 m and drops several metres at
        /// once, for example 57.6 → 51.7 between the first two rapids nodes and 12.2 → 3.5 at the
        /// last. Nodes next to rapids use 23 or 28 m to step between the two widths.
        /// </summary>
        public static readonly IReadOnlyList<TrackNode> CanyonRapids = new List<TrackNode>
        {
            // the south straight
            new TrackNode(0f, 60.5f, 129f, 30f, TrackZone.River),
            new TrackNode(0f, 60.1f, 0f, 30f, TrackZone.River),
            new TrackNode(-34f, 59.4f, -172f, 30f, TrackZone.River),
            new TrackNode(-129f, 58.8f, -310f, 30f, TrackZone.River),
            // the first rapids
            new TrackNode(-155f, 57.6f, -482f, 22f, TrackZone.Rapids),
            new TrackNode(-95f, 51.7f, -654f, 22f, TrackZone.Rapids),
            new TrackNode(34f, 50.9f, -774f, 30f, TrackZone.River),
            new TrackNode(172f, 50.4f, -843f, 30f, TrackZone.River),
            new TrackNode(258f, 49.8f, -989f, 30f, TrackZone.River),
            new TrackNode(241f, 49.1f, -1161f, 30f, TrackZone.River),
            new TrackNode(155f, 48.5f, -1307f, 30f, TrackZone.River),
            new TrackNode(52f, 47.9f, -1462f, 23f, TrackZone.Rapids),
            new TrackNode(17f, 43.5f, -1634f, 22f, TrackZone.Rapids),
            new TrackNode(69f, 40.6f, -1806f, 28f, TrackZone.River),
            // the long middle section
            new TrackNode(189f, 40f, -1935f, 30f, TrackZone.River),
            new TrackNode(327f, 39.4f, -2004f, 30f, TrackZone.River),
            new TrackNode(447f, 38.8f, -2133f, 30f, TrackZone.River),
            new TrackNode(464f, 38.1f, -2322f, 30f, TrackZone.River),
            new TrackNode(378f, 37.4f, -2477f, 30f, TrackZone.River),
            new TrackNode(258f, 36.8f, -2597f, 30f, TrackZone.River),
            new TrackNode(206f, 36.2f, -2769f, 30f, TrackZone.River),
            new TrackNode(258f, 35.5f, -2941f, 30f, TrackZone.River),
            new TrackNode(361f, 35f, -3062f, 30f, TrackZone.River),
            new TrackNode(387f, 34.3f, -3251f, 22f, TrackZone.Rapids),
            new TrackNode(310f, 29.1f, -3406f, 22f, TrackZone.Rapids),
            new TrackNode(172f, 27.1f, -3492f, 28f, TrackZone.River),
            new TrackNode(52f, 26.5f, -3612f, 30f, TrackZone.River),
            new TrackNode(34f, 25.8f, -3801f, 30f, TrackZone.River),
            new TrackNode(103f, 25.1f, -3973f, 30f, TrackZone.River),
            new TrackNode(224f, 24.5f, -4094f, 30f, TrackZone.River),
            new TrackNode(258f, 23.8f, -4283f, 30f, TrackZone.River),
            new TrackNode(189f, 22.7f, -4455f, 22f, TrackZone.Rapids),
            new TrackNode(69f, 16.4f, -4558f, 22f, TrackZone.Rapids),
            new TrackNode(-52f, 15f, -4661f, 30f, TrackZone.River),
            new TrackNode(-103f, 14.3f, -4850f, 30f, TrackZone.River),
            new TrackNode(-52f, 13.6f, -5040f, 30f, TrackZone.River),
            new TrackNode(52f, 13f, -5177f, 30f, TrackZone.River),
            new TrackNode(86f, 12.2f, -5366f, 22f, TrackZone.Rapids),
            // the last rapids and the runout to the finish
            new TrackNode(34f, 3.5f, -5556f, 22f, TrackZone.Rapids),
            new TrackNode(0f, 0.9f, -5745f, 30f, TrackZone.River),
            new TrackNode(-9f, 0.2f, -5934f, 30f, TrackZone.River),
            new TrackNode(-17f, 0f, -6192f, 30f, TrackZone.River),
            new TrackNode(-26f, 0f, -6407f, 30f, TrackZone.River)
        };

        /// <summary>
        /// Distances are ascending, seven pads with offsets of 0 or ±0.3.
        /// </summary>
        public static readonly (float distance, float offsetX)[] CanyonRapidsBoostPads =
        {
            (250f, 0f), (1150f, -0.3f),
            (2600f, 0.3f), (3300f, 0f),
            (4500f, 0f), (5700f, -0.3f), (6750f, 0f)
        };

        /// <summary>
        /// The course starts 140 m high at z = 1860 and climbs toward -z along the crest to 252 m.
        /// On the knife edge the road is 16 m wide and dips to 222 m before rising to 248. The
        /// scree then falls about 17–18 m per node, easing to a few metres over the last three
        /// nodes and ending at −137. Widths taper 26 → 24 → 22 → 20 → 16 into the knife edge and
        /// reopen 18 → 20 → 22 → 24 after it.
        /// </summary>
        public static readonly IReadOnlyList<TrackNode> KnifeEdge = new List<TrackNode>
        {
            // the climb along the crest
            new TrackNode(-120f, 140f, 1860f, AvenueWidth, TrackZone.Crest),
            new TrackNode(-110f, 145f, 1710f, AvenueWidth, TrackZone.Crest),
            new TrackNode(-80f, 160f, 1500f, AvenueWidth, TrackZone.Crest),
            new TrackNode(-20f, 180f, 1290f, AvenueWidth, TrackZone.Crest),
            new TrackNode(30f, 198f, 1080f, AvenueWidth, TrackZone.Crest),
            new TrackNode(50f, 213f, 860f, AvenueWidth, TrackZone.Crest),
            new TrackNode(20f, 226f, 640f, BoulevardWidth, TrackZone.Crest),
            new TrackNode(-20f, 238f, 420f, BoulevardWidth, TrackZone.Crest),
            new TrackNode(0f, 247f, 230f, 22f, TrackZone.Crest),
            new TrackNode(40f, 252f, 60f, 20f, TrackZone.Crest),
            // the knife edge itself
            new TrackNode(150f, 244f, -15f, KnifeEdgeWidth, TrackZone.Crest),
            new TrackNode(300f, 250f, -45f, KnifeEdgeWidth, TrackZone.Crest),
            new TrackNode(450f, 236f, -30f, KnifeEdgeWidth, TrackZone.Crest),
            new TrackNode(590f, 222f, -60f, KnifeEdgeWidth, TrackZone.Crest),
            new TrackNode(720f, 238f, -110f, KnifeEdgeWidth, TrackZone.Crest),
            new TrackNode(850f, 248f, -170f, 18f, TrackZone.Crest),
            // the scree descent
            new TrackNode(1018f, 237f, -279f, 20f, TrackZone.Scree),
            new TrackNode(1197f, 213f, -353f, 22f, TrackZone.Scree),
            new TrackNode(1385f, 195f, -419f, 22f, TrackZone.Scree),
            new TrackNode(1560f, 178f, -516f, 22f, TrackZone.Scree),
            new TrackNode(1743f, 160f, -582f, 22f, TrackZone.Scree),
            new TrackNode(1940f, 142f, -620f, 22f, TrackZone.Scree),
            new TrackNode(2125f, 125f, -696f, 22f, TrackZone.Scree),
            new TrackNode(2315f, 107f, -750f, 22f, TrackZone.Scree),
            new TrackNode(2440f, 89f, -959f, 22f, TrackZone.Scree),
            new TrackNode(2651f, 72f, -969f, 22f, TrackZone.Scree),
            new TrackNode(2854f, 54f, -995f, 22f, TrackZone.Scree),
            new TrackNode(3041f, 37f, -1051f, 22f, TrackZone.Scree),
            new TrackNode(3200f, 19f, -1184f, 22f, TrackZone.Scree),
            new TrackNode(3396f, 1f, -1232f, 22f, TrackZone.Scree),
            new TrackNode(3594f, -16f, -1268f, 22f, TrackZone.Scree),
            new TrackNode(3722f, -34f, -1467f, 22f, TrackZone.Scree),
            new TrackNode(3926f, -52f, -1494f, 22f, TrackZone.Scree),
            new TrackNode(4111f, -69f, -1567f, 22f, TrackZone.Scree),
            new TrackNode(4305f, -87f, -1604f, BoulevardWidth, TrackZone.Scree),
            new TrackNode(4501f, -104f, -1644f, BoulevardWidth, TrackZone.Scree),
            new TrackNode(4686f, -122f, -1721f, BoulevardWidth, TrackZone.Scree),
            new TrackNode(4844f, -130f, -1785f, BoulevardWidth, TrackZone.Scree),
            new TrackNode(5001f, -134f, -1849f, BoulevardWidth, TrackZone.Scree),
            new TrackNode(5159f, -137f, -1912f, BoulevardWidth, TrackZone.Scree)
        };

        /// <summary>
        /// Distances are ascending. The separate KnifeEdgeJumps marks (500, 2050, 3700) do not
        /// coincide with any pad.
        /// </summary>
        public static readonly (float distance, float offsetX)[] KnifeEdgeBoostPads =
        {
            (120f, 0f), (1100f, 0f), (2650f, -0.3f), (3600f, 0f), (4800f, 0.3f), (5900f, 0f)
        };

        // jump marks, as distances along the course
        public static readonly float[] KnifeEdgeJumps = { 500f, 2050f, 3700f };

        // ------------- Powder Run — the downhill

        public static readonly IReadOnlyList<TrackNode> PowderRun = new List<TrackNode>
        {
            // the top of the run
            new TrackNode(0f, 900f, 129f, 36f, TrackZone.Piste),
            new TrackNode(0f, 896.1f, 0f, 36f, TrackZone.Piste),
            new TrackNode(26f, 870.4f, -189f, 36f, TrackZone.Piste),
            new TrackNode(174f, 842.3f, -369f, 36f, TrackZone.Piste),
            new TrackNode(238f, 813.5f, -514f, 36f, TrackZone.Piste),
            new TrackNode(390f, 785.8f, -703f, 36f, TrackZone.Piste),
            new TrackNode(301f, 757.3f, -908f, 36f, TrackZone.Piste),
            // the first glade
            new TrackNode(189f, 744.1f, -1080f, 22f, TrackZone.Glade),
            new TrackNode(51f, 731.7f, -1234f, 22f, TrackZone.Glade),
            new TrackNode(-17f, 718.5f, -1440f, 22f, TrackZone.Glade),
            new TrackNode(-16f, 689.6f, -1645f, 36f, TrackZone.Piste),
            new TrackNode(171f, 659.9f, -1817f, 36f, TrackZone.Piste),
            new TrackNode(326f, 631.9f, -1954f, 36f, TrackZone.Piste),
            new TrackNode(403f, 602f, -2160f, 36f, TrackZone.Piste),
            new TrackNode(419f, 571.3f, -2382f, 36f, TrackZone.Piste),
            new TrackNode(190f, 542.2f, -2554f, 29f, TrackZone.Piste),
            // the second glade
            new TrackNode(86f, 529.8f, -2691f, 22f, TrackZone.Glade),
            new TrackNode(-17f, 515.9f, -2897f, 22f, TrackZone.Glade),
            new TrackNode(0f, 502.3f, -3119f, 25f, TrackZone.Glade),
            new TrackNode(170f, 472f, -3308f, 36f, TrackZone.Piste),
            new TrackNode(274f, 444f, -3445f, 36f, TrackZone.Piste),
            new TrackNode(377f, 412.7f, -3651f, 36f, TrackZone.Piste),
            new TrackNode(360f, 382.2f, -3874f, 36f, TrackZone.Piste),
            new TrackNode(190f, 353.8f, -4045f, 36f, TrackZone.Piste),
            new TrackNode(153f, 325.9f, -4199f, 35f, TrackZone.Piste),
            // the third glade
            new TrackNode(34f, 311.8f, -4422f, 22f, TrackZone.Glade),
            new TrackNode(77f, 298f, -4645f, 22f, TrackZone.Glade),
            new TrackNode(251f, 285.1f, -4816f, 36f, TrackZone.Piste),
            new TrackNode(298f, 257.2f, -4971f, 36f, TrackZone.Piste),
            new TrackNode(386f, 226.2f, -5193f, 36f, TrackZone.Piste),
            new TrackNode(309f, 196.3f, -5399f, 36f, TrackZone.Piste),
            new TrackNode(171f, 168.3f, -5553f, 36f, TrackZone.Piste),
            new TrackNode(19f, 139.2f, -5742f, 36f, TrackZone.Piste),
            new TrackNode(101f, 108.8f, -5965f, 36f, TrackZone.Piste),
            // the last glade
            new TrackNode(129f, 95.6f, -6170f, 22f, TrackZone.Glade),
            new TrackNode(257f, 83.5f, -6325f, 22f, TrackZone.Glade),
            new TrackNode(366f, 70.4f, -6530f, 33f, TrackZone.Piste),
            new TrackNode(246f, 39.7f, -6753f, 36f, TrackZone.Piste),
            new TrackNode(189f, 12.7f, -6925f, 36f, TrackZone.Piste),
            new TrackNode(129f, -16.3f, -7130f, 36f, TrackZone.Piste),
            // the straight runout
            new TrackNode(120f, -23.5f, -7370f, 36f, TrackZone.Piste),
            new TrackNode(120f, -31.2f, -7627f, 36f, TrackZone.Piste),
            new TrackNode(120f, -37.7f, -7842f, 36f, TrackZone.Piste)
        };

        /// <summary>
        /// Distances are ascending. The pads at 2050 and 4400 lie 250 m before and 100 m after the
        /// first two PowderRunJumps marks at 2300 and 4300. The pad at 5950 lies 500 m before the
        /// third mark.
        /// </summary>
        public static readonly (float distance, float offsetX)[] PowderRunBoostPads =
        {
            (300f, 0f), (2050f, 0.3f), (3200f, -0.3f), (4400f, 0f), (5950f, 0.3f), (7450f, 0f)
        };

        // jump marks, as distances along the course
        public static readonly float[] PowderRunJumps = { 2300f, 4300f, 6450f };

        // -------- Tahoe Shores — the lakeshore run

        // Along the shore, out across the ice, then back along the shore.
        public static readonly IReadOnlyList<TrackNode> TahoeShores = new List<TrackNode>
        {
            // the shore road out
            new TrackNode(0f, 3f, 0f, 22f, TrackZone.Shore),
            new TrackNode(0f, 2f, 207f, 22f, TrackZone.Shore),
            new TrackNode(23f, 1.2f, 368f, 22f, TrackZone.Shore),
            // across the ice
            new TrackNode(69f, 0.4f, 529f, 28f, TrackZone.Ice),
            new TrackNode(230f, 0.4f, 644f, 28f, TrackZone.Ice),
            new TrackNode(483f, 0.4f, 690f, 28f, TrackZone.Ice),
            new TrackNode(736f, 0.4f, 644f, 28f, TrackZone.Ice),
            new TrackNode(897f, 0.4f, 506f, 28f, TrackZone.Ice),
            // the shore road back, cresting at 13 m
            new TrackNode(920f, 1f, 345f, 22f, TrackZone.Shore),
            new TrackNode(874f, 3f, 184f, 22f, TrackZone.Shore),
            new TrackNode(759f, 6f, 46f, 22f, TrackZone.Shore),
            new TrackNode(575f, 10f, -69f, 22f, TrackZone.Shore),
            new TrackNode(368f, 13f, -103f, 22f, TrackZone.Shore),
            new TrackNode(184f, 10f, -173f, 22f, TrackZone.Shore),
            new TrackNode(69f, 7f, -207f, 22f, TrackZone.Shore),
            new TrackNode(-35f, 5f, -150f, 22f, TrackZone.Shore),
            new TrackNode(-23f, 4f, -69f, 22f, TrackZone.Shore)
        };

        /// <summary>
        /// Distances are ascending. In the nodes above, the ice stretch is held flat at height 0.4
        /// and widened to 28 m against the 22 m shore road. The return road crests at 13 m, and the
        /// last node at (-23, 4, -69) ends about 73 m from the first at the origin.
        /// </summary>
        public static readonly (float distance, float offsetX)[] TahoeShoresBoostPads =
        {
            (120f, 0f), (700f, -0.3f), (1200f, 0.3f), (1900f, 0f), (2500f, -0.3f)
        };

        // ----------- Bayou Bog

        private const float BogWidth = 30f;

        // A straight run through the bog.
        public static readonly IReadOnlyList<TrackNode> BayouBog = new List<TrackNode>
        {
            new TrackNode(0f, 0.4f, -150f, BogWidth, TrackZone.Bog),
            new TrackNode(0f, 0.4f, 0f, BogWidth, TrackZone.Bog),
            new TrackNode(0f, 0.4f, 600f, BogWidth, TrackZone.Bog),
            new TrackNode(0f, 0.4f, 1200f, BogWidth, TrackZone.Bog),
            new TrackNode(0f, 0.4f, 1800f, BogWidth, TrackZone.Bog),
            new TrackNode(0f, 0.4f, 2414.016f, BogWidth, TrackZone.Bog),
            new TrackNode(0f, 0.4f, 3114.016f, BogWidth, TrackZone.Bog)
        };

        /// <summary>
        /// Empty, like TheStrip's. BayouBog repeats TheStrip's node positions along z and its 30 m
        /// width, but raises every node to height 0.4 and places all of them in the Bog zone.
        /// </summary>
        public static readonly (float distance, float offsetX)[] BayouBogBoostPads = System.Array.Empty<(float, float)>();

        // ------------ Kraken Mare — the dune run

        public static readonly IReadOnlyList<TrackNode> KrakenMare = new List<TrackNode>
        {
            new TrackNode(0f, 16f, 150f, 28f, TrackZone.Dune),
            new TrackNode(0f, 22.8f, 0f, 28f, TrackZone.Dune),
            new TrackNode(-40f, 24.7f, -220f, 28f, TrackZone.Dune),
            new TrackNode(60f, 21.7f, -460f, 28f, TrackZone.Dune),
            new TrackNode(80f, 25.1f, -660f, 28f, TrackZone.Dune),
            new TrackNode(130f, 28.4f, -900f, 28f, TrackZone.Dune),
            new TrackNode(-70f, 19.8f, -1100f, 28f, TrackZone.Dune),
            new TrackNode(-25f, 7.6f, -1360f, 28f, TrackZone.Dune),
            new TrackNode(30f, 9f, -1580f, 28f, TrackZone.Dune),
            new TrackNode(170f, 14.2f, -1740f, 28f, TrackZone.Dune),
            new TrackNode(240f, 13.2f, -1980f, 28f, TrackZone.Dune),
            new TrackNode(170f, 13.2f, -2220f, 28f, TrackZone.Dune),
            new TrackNode(80f, 22.8f, -2400f, 28f, TrackZone.Dune),
            new TrackNode(-40f, 31.6f, -2650f, 28f, TrackZone.Dune),
            new TrackNode(120f, 25.9f, -2880f, 28f, TrackZone.Dune),
            new TrackNode(220f, 18.5f, -3040f, 28f, TrackZone.Dune),
            new TrackNode(300f, 18.3f, -3280f, 28f, TrackZone.Dune),
            new TrackNode(240f, 17.3f, -3520f, 28f, TrackZone.Dune),
            new TrackNode(70f, 8.9f, -3700f, 28f, TrackZone.Dune),
            new TrackNode(100f, 4.8f, -3950f, 28f, TrackZone.Dune),
            new TrackNode(90f, 14.6f, -4180f, 28f, TrackZone.Dune),
            new TrackNode(260f, 22.8f, -4340f, 28f, TrackZone.Dune),
            new TrackNode(320f, 22.4f, -4580f, 28f, TrackZone.Dune),
            new TrackNode(260f, 21.9f, -4820f, 28f, TrackZone.Dune),
            new TrackNode(130f, 27.6f, -5000f, 28f, TrackZone.Dune),
            new TrackNode(80f, 27.7f, -5250f, 28f, TrackZone.Dune),
            new TrackNode(150f, 15.6f, -5480f, 28f, TrackZone.Dune),
            new TrackNode(240f, 8f, -5640f, 28f, TrackZone.Dune),
            new TrackNode(370f, 10.8f, -5880f, 28f, TrackZone.Dune),
            new TrackNode(230f, 14.2f, -6120f, 28f, TrackZone.Dune),
            new TrackNode(200f, 11.3f, -6300f, 28f, TrackZone.Dune),
            new TrackNode(120f, 13.1f, -6550f, 28f, TrackZone.Dune),
            new TrackNode(140f, 25.5f, -6800f, 28f, TrackZone.Dune),
            new TrackNode(150f, 30.2f, -7100f, 28f, TrackZone.Dune),
            new TrackNode(150f, 21.7f, -7350f, 28f, TrackZone.Dune)
        };

        /// <summary>
        /// Distances are ascending. The KrakenMare nodes above all share a width of 28 and the Dune
        /// zone, so the course varies only in position and in heights between 4.8 m and 31.6 m.
        /// </summary>
        public static readonly (float distance, float offsetX)[] KrakenMareBoostPads =
        {
            (300f, 0f), (1300f, 0.3f), (2500f, -0.3f), (3600f, 0f), (4800f, 0.3f), (6100f, 0f)
        };

        // ------- Tranquility — the regolith course with a vertical loop

        // Out along the regolith road, up and over the loop, then back along the rim road.
        public static readonly IReadOnlyList<TrackNode> Tranquility = new List<TrackNode>
        {
            // the outbound road
            new TrackNode(0f, 3f, 0f, AvenueWidth, TrackZone.Regolith),
            new TrackNode(0f, 4f, 150f, AvenueWidth, TrackZone.Regolith),
            new TrackNode(0f, 5f, 300f, AvenueWidth, TrackZone.Regolith),
            new TrackNode(0f, 5.6f, 450f, AvenueWidth, TrackZone.Regolith),
            new TrackNode(30f, 6f, 575f, AvenueWidth, TrackZone.Regolith),
            new TrackNode(130f, 6.6f, 632f, AvenueWidth, TrackZone.Regolith),
            new TrackNode(280f, 7f, 645f, AvenueWidth, TrackZone.Regolith),
            new TrackNode(430f, 6.6f, 632f, AvenueWidth, TrackZone.Regolith),
            new TrackNode(530f, 6f, 575f, AvenueWidth, TrackZone.Regolith),
            new TrackNode(560f, 5.4f, 455f, AvenueWidth, TrackZone.Regolith),
            new TrackNode(560f, 5f, 350f, AvenueWidth, TrackZone.Regolith),
            new TrackNode(560f, 4f, 220f, AvenueWidth, TrackZone.Regolith),
            new TrackNode(560f, 3f, 150f, BoulevardWidth, TrackZone.Regolith),      // the approach to the loop
            new TrackNode(560f, 2.4f, 100f, BoulevardWidth, TrackZone.Regolith),
            // the loop
            new TrackNode(560f, 2f, 80f, BoulevardWidth, TrackZone.Loop),
            new TrackNode(560f, 11.4f, 45f, BoulevardWidth, TrackZone.Loop),
            new TrackNode(560f, 37f, 19.4f, BoulevardWidth, TrackZone.Loop),
            new TrackNode(558f, 72f, 10f, BoulevardWidth, TrackZone.Loop),
            new TrackNode(553f, 107f, 19.4f, BoulevardWidth, TrackZone.Loop),
            new TrackNode(548f, 132.6f, 45f, BoulevardWidth, TrackZone.Loop),
            new TrackNode(545f, 142f, 80f, BoulevardWidth, TrackZone.Loop),
            new TrackNode(542f, 132.6f, 115f, BoulevardWidth, TrackZone.Loop),
            new TrackNode(537f, 107f, 140.6f, BoulevardWidth, TrackZone.Loop),
            new TrackNode(532f, 72f, 150f, BoulevardWidth, TrackZone.Loop),
            new TrackNode(530f, 37f, 140.6f, BoulevardWidth, TrackZone.Loop),
            new TrackNode(530f, 11.4f, 115f, BoulevardWidth, TrackZone.Loop),
            new TrackNode(530f, 2f, 80f, BoulevardWidth, TrackZone.Loop),       // back down to the rim road
            // the rim road back
            new TrackNode(530f, 2.2f, 60f, BoulevardWidth, TrackZone.Regolith),
            new TrackNode(530f, 3f, -60f, AvenueWidth, TrackZone.Regolith),
            new TrackNode(485f, 4f, -190f, AvenueWidth, TrackZone.Regolith),
            new TrackNode(530f, 4f, -320f, AvenueWidth, TrackZone.Regolith),
            new TrackNode(530f, 4.5f, -440f, AvenueWidth, TrackZone.Regolith),
            new TrackNode(495f, 5f, -575f, AvenueWidth, TrackZone.Regolith),
            new TrackNode(400f, 5.7f, -630f, AvenueWidth, TrackZone.Regolith),
            new TrackNode(265f, 6f, -645f, AvenueWidth, TrackZone.Regolith),
            new TrackNode(130f, 5.7f, -630f, AvenueWidth, TrackZone.Regolith),
            new TrackNode(35f, 5f, -575f, AvenueWidth, TrackZone.Regolith),
            new TrackNode(0f, 4.5f, -440f, AvenueWidth, TrackZone.Regolith),
            new TrackNode(0f, 4f, -320f, AvenueWidth, TrackZone.Regolith),
            new TrackNode(0f, 3f, -180f, AvenueWidth, TrackZone.Regolith)
        };

        // jump marks, as distances along the course
        public static readonly float[] TranquilityJumps = { 260f };

        /// <summary>
        /// Distances are ascending. In the Tranquility nodes above, the loop section traces a
        /// circle of radius 70 in the height–z plane, centred at height 72 and z = 80. It enters at
        /// height 2 and reaches 142 at the top. Its x drifts from 560 to 530, so the exit point
        /// lies 30 m to the side of the entry point at the same height and z.
        /// </summary>
        public static readonly (float distance, float offsetX)[] TranquilityBoostPads =
        {
            (80f, 0f), (900f, 0.3f), (1500f, 0f),
            (2580f, -0.3f)
        };

        // -------------------------- Valles Marineris — the dust road

        // Across the dust plain, through one tube section, to the finish.
        public static readonly IReadOnlyList<TrackNode> VallesMarineris = new List<TrackNode>
        {
            new TrackNode(-150f, 56.7f, 0f, AvenueWidth, TrackZone.Dust),
            new TrackNode(0f, 60f, 0f, AvenueWidth, TrackZone.Dust),
            new TrackNode(220f, 63.2f, 40f, AvenueWidth, TrackZone.Dust),
            new TrackNode(440f, 63.2f, -30f, AvenueWidth, TrackZone.Dust),
            new TrackNode(660f, 58.8f, 20f, AvenueWidth, TrackZone.Dust),
            new TrackNode(880f, 52f, 80f, AvenueWidth, TrackZone.Dust),
            new TrackNode(1100f, 47.3f, -50f, AvenueWidth, TrackZone.Dust),
            new TrackNode(1320f, 46.9f, 35f, AvenueWidth, TrackZone.Dust),
            new TrackNode(1540f, 50f, -10f, AvenueWidth, TrackZone.Dust),
            new TrackNode(1760f, 53.4f, 20f, AvenueWidth, TrackZone.Dust),
            new TrackNode(1980f, 53.3f, 75f, AvenueWidth, TrackZone.Dust),
            new TrackNode(2200f, 49f, 100f, AvenueWidth, TrackZone.Dust),
            new TrackNode(2420f, 42.3f, 65f, AvenueWidth, TrackZone.Dust),
            new TrackNode(2640f, 37.4f, -55f, AvenueWidth, TrackZone.Dust),
            new TrackNode(2860f, 37f, -35f, AvenueWidth, TrackZone.Dust),
            // the tube
            new TrackNode(3080f, 40.2f, 10f, 20f, TrackZone.Tube),
            new TrackNode(3300f, 43.5f, 35f, 20f, TrackZone.Tube),
            new TrackNode(3520f, 43.8f, 15f, AvenueWidth, TrackZone.Dust),
            new TrackNode(3740f, 39.7f, -70f, AvenueWidth, TrackZone.Dust),
            new TrackNode(3960f, 33.2f, 30f, AvenueWidth, TrackZone.Dust),
            new TrackNode(4180f, 28.1f, -60f, AvenueWidth, TrackZone.Dust),
            new TrackNode(4400f, 27.1f, 15f, AvenueWidth, TrackZone.Dust),
            new TrackNode(4620f, 29.9f, 65f, AvenueWidth, TrackZone.Dust),
            new TrackNode(4840f, 33.4f, 80f, AvenueWidth, TrackZone.Dust),
            new TrackNode(5060f, 34.1f, 50f, AvenueWidth, TrackZone.Dust),
            new TrackNode(5280f, 30.4f, -35f, AvenueWidth, TrackZone.Dust),
            new TrackNode(5500f, 24.1f, -80f, AvenueWidth, TrackZone.Dust),
            new TrackNode(5720f, 18.4f, 35f, AvenueWidth, TrackZone.Dust),
            new TrackNode(5940f, 17.1f, 60f, AvenueWidth, TrackZone.Dust),
            new TrackNode(6160f, 19.7f, -20f, AvenueWidth, TrackZone.Dust),
            new TrackNode(6380f, 23.3f, 50f, AvenueWidth, TrackZone.Dust),
            new TrackNode(6600f, 24.5f, -10f, AvenueWidth, TrackZone.Dust),
            new TrackNode(6820f, 22.4f, 0f, AvenueWidth, TrackZone.Dust),
            new TrackNode(7100f, 16.4f, 0f, AvenueWidth, TrackZone.Dust),
            new TrackNode(7350f, 12.4f, 0f, AvenueWidth, TrackZone.Dust)
        };

        /// <summary>
        /// Distances are ascending. The VallesMarineris nodes above step 220 m apart in x from 0 to
        /// 6820, then 280 m and 250 m for the last two. Only the two tube nodes narrow to 20 m.
        /// </summary>
        public static readonly (float distance, float offsetX)[] VallesMarinerisBoostPads =
        {
            (300f, 0f), (1200f, -0.3f), (2400f, 0.3f), (4000f, 0f), (5200f, -0.3f), (6300f, 0f)
        };

        // -------------------------------------------------------------------- Zenith Ring

        public static readonly IReadOnlyList<TrackNode> ZenithRing = new List<TrackNode>
        {
            // deck sections with two rolling tube sections
            new TrackNode(14.1f, 0f, 0f, BoulevardWidth, TrackZone.Deck),
            new TrackNode(51.8f, 4.3f, 65.3f, BoulevardWidth, TrackZone.Deck),
            new TrackNode(65.8f, 17f, 129.4f, BoulevardWidth, TrackZone.Deck),
            new TrackNode(59.5f, 38.1f, 191.3f, BoulevardWidth, TrackZone.Deck),
            new TrackNode(47.5f, 67f, 250f, BoulevardWidth, TrackZone.Deck),
            new TrackNode(42.4f, 103.3f, 304.4f, BoulevardWidth, TrackZone.Deck),
            new TrackNode(44.9f, 146.4f, 353.6f, BoulevardWidth, TrackZone.Deck),
            new TrackNode(43.5f, 195.6f, 396.7f, BoulevardWidth, TrackZone.Deck),
            new TrackNode(24.9f, 250f, 433f, BoulevardWidth, TrackZone.Deck),
            new TrackNode(-13.1f, 308.7f, 461.9f, BoulevardWidth, TrackZone.Deck),
            new TrackNode(-57.8f, 370.6f, 483f, BoulevardWidth, TrackZone.Deck),
            new TrackNode(-88.4f, 434.7f, 495.7f, BoulevardWidth, TrackZone.Deck),
            new TrackNode(-90.6f, 500f, 500f, BoulevardWidth, TrackZone.Deck),
            new TrackNode(-66f, 565.3f, 495.7f, 20f, TrackZone.Tube),
            new TrackNode(-30.5f, 629.4f, 483f, 20f, TrackZone.Tube, 45f),
            new TrackNode(-2.3f, 691.3f, 461.9f, 20f, TrackZone.Tube, 112.5f),
            new TrackNode(10.8f, 750f, 433f, 20f, TrackZone.Tube, 180f),
            new TrackNode(15.5f, 804.4f, 396.7f, 20f, TrackZone.Tube, 247.5f),
            new TrackNode(24.9f, 853.6f, 353.6f, 20f, TrackZone.Tube, 315f),
            new TrackNode(46.1f, 896.7f, 304.4f, 20f, TrackZone.Tube),
            new TrackNode(71.9f, 933f, 250f, BoulevardWidth, TrackZone.Deck),
            new TrackNode(85.6f, 961.9f, 191.3f, BoulevardWidth, TrackZone.Deck),
            new TrackNode(73.1f, 983f, 129.4f, BoulevardWidth, TrackZone.Deck),
            new TrackNode(34.6f, 995.7f, 65.3f, BoulevardWidth, TrackZone.Deck),
            new TrackNode(-14.1f, 1000f, 0f, BoulevardWidth, TrackZone.Deck),
            new TrackNode(-51.8f, 995.7f, -65.3f, BoulevardWidth, TrackZone.Deck),
            new TrackNode(-65.8f, 983f, -129.4f, BoulevardWidth, TrackZone.Deck),
            new TrackNode(-59.5f, 961.9f, -191.3f, BoulevardWidth, TrackZone.Deck),
            new TrackNode(-47.5f, 933f, -250f, BoulevardWidth, TrackZone.Deck),
            new TrackNode(-42.4f, 896.7f, -304.4f, BoulevardWidth, TrackZone.Deck),
            new TrackNode(-44.9f, 853.6f, -353.6f, BoulevardWidth, TrackZone.Deck),
            new TrackNode(-43.5f, 804.4f, -396.7f, BoulevardWidth, TrackZone.Deck),
            new TrackNode(-24.9f, 750f, -433f, BoulevardWidth, TrackZone.Deck),
            new TrackNode(13.1f, 691.3f, -461.9f, 20f, TrackZone.Tube),
            new TrackNode(57.8f, 629.4f, -483f, 20f, TrackZone.Tube, 45f),
            new TrackNode(88.4f, 565.3f, -495.7f, 20f, TrackZone.Tube, 112.5f),
            new TrackNode(90.6f, 500f, -500f, 20f, TrackZone.Tube, 180f),
            new TrackNode(66f, 434.7f, -495.7f, 20f, TrackZone.Tube, 247.5f),
            new TrackNode(30.5f, 370.6f, -483f, 20f, TrackZone.Tube, 315f),
            new TrackNode(2.3f, 308.7f, -461.9f, 20f, TrackZone.Tube),
            new TrackNode(-10.8f, 250f, -433f, BoulevardWidth, TrackZone.Deck),
            new TrackNode(-15.5f, 195.6f, -396.7f, BoulevardWidth, TrackZone.Deck),
            new TrackNode(-24.9f, 146.4f, -353.6f, BoulevardWidth, TrackZone.Deck),
            new TrackNode(-46.1f, 103.3f, -304.4f, BoulevardWidth, TrackZone.Deck),
            new TrackNode(-71.9f, 67f, -250f, BoulevardWidth, TrackZone.Deck),
            new TrackNode(-85.6f, 38.1f, -191.3f, BoulevardWidth, TrackZone.Deck),
            new TrackNode(-73.1f, 17f, -129.4f, BoulevardWidth, TrackZone.Deck),
            new TrackNode(-34.6f, 4.3f, -65.3f, BoulevardWidth, TrackZone.Deck)
        };

        /// <summary>
        /// Distances are ascending. The ZenithRing nodes above lie on a circle of radius 500 in the
        /// height–z plane centred at height 500 and z = 0, for example (z 500, height 500) and (z
        /// 0, height 1000). Each tube section steps its roll by 45 and then 67.5 degrees per node
        /// up to 315, and its first and last tube nodes give no roll argument.
        /// </summary>
        public static readonly (float distance, float offsetX)[] ZenithRingBoostPads =
        {
            (150f, 0f), (700f, 0.3f), (1600f, 0f), (2600f, -0.3f)
        };

        // ----------------------- The Belt

        private const float CausewayDeck = 30f;

        // A straight deck run with one rolling tube section in the middle.
        public static readonly IReadOnlyList<TrackNode> TheBelt = new List<TrackNode>
        {
            new TrackNode(0f, 0f, -150f, CausewayDeck, TrackZone.Deck),
            new TrackNode(0f, 0f, 0f, CausewayDeck, TrackZone.Deck),
            new TrackNode(0f, 0f, 450f, CausewayDeck, TrackZone.Deck),
            new TrackNode(0f, 0f, 900f, CausewayDeck, TrackZone.Deck),
            // the tube, rolling a full turn
            new TrackNode(0f, 0f, 1000f, 30f, TrackZone.Tube),
            new TrackNode(0f, 0f, 1100f, 30f, TrackZone.Tube, 90f),
            new TrackNode(0f, 0f, 1200f, 30f, TrackZone.Tube, 180f),
            new TrackNode(0f, 0f, 1300f, 30f, TrackZone.Tube, 270f),
            new TrackNode(0f, 0f, 1400f, 30f, TrackZone.Tube),
            new TrackNode(0f, 0f, 1500f, CausewayDeck, TrackZone.Deck),
            new TrackNode(0f, 0f, 1950f, CausewayDeck, TrackZone.Deck),
            new TrackNode(0f, 0f, 2414.016f, CausewayDeck, TrackZone.Deck),
            new TrackNode(0f, 0f, 3114.016f, CausewayDeck, TrackZone.Deck)
        };

        /// <summary>
        /// Empty, like TheStrip and BayouBog. TheBelt's nodes share those courses' z positions at
        /// -150, 0, 2414.016 and 3114.016. They add a 400 m tube from z = 1000 to 1400 whose middle
        /// nodes, 100 m apart, roll 90, 180 and 270 degrees. The tube's end nodes give no roll
        /// argument.
        /// </summary>
        public static readonly (float distance, float offsetX)[] TheBeltBoostPads = System.Array.Empty<(float, float)>();
    }
}
