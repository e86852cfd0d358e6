// Stand-in for RoR2.ContentManagement: the content the game knows, as mods add it.
using System;
using System.Collections.Generic;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public class ContentPack
    {
        /// <summary>
        /// The game's ContentPack has no such shared static instance.
        /// </summary>
        public static readonly ContentPack Added = new ContentPack();
        public readonly List<SkillDef> skillDefs = new List<SkillDef>();
        public readonly List<SkillFamily> skillFamilies = new List<SkillFamily>();
        public readonly List<BuffDef> buffDefs = new List<BuffDef>();
        public readonly List<GameObject> projectilePrefabs = new List<GameObject>();
        public readonly List<GameObject> effectPrefabs = new List<GameObject>();
        public readonly List<Type> entityStateTypes = new List<Type>();
    }
}
