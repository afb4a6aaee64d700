/*
 * Defines a physical dealer NPC through the S1API prefab builder, and raises what the game pays
 * through that dealer. ConfigurePrefab sets the dealer's identity, spawn point, voice and dealer
 * terms from CapnCook, plus an optional home building. It also starts the relationship locked, to
 * be unlocked by direct approach, and gives the NPC a schedule that walks to CapnCook.Door.
 * OnCreated publishes the object through the static Instance property, and OnDestroyed clears it.
 * The Harmony prefix changes the payment before Dealer.SubmitPayment runs, for every dealer that
 * CapnCook.Is accepts.
 */
using System;
using HarmonyLib;
using Il2CppScheduleOne.Economy;
using S1API.Economy;
using S1API.Entities;
using S1API.Entities.Appearances;
using S1API.Entities.Appearances.CustomizationFields;
using S1API.Entities.Dealer;
using S1API.Entities.Relation;
using S1API.Entities.Schedule;
using S1API.Map;
using UnityEngine;

namespace MixingStationMkIII
{
    /// <summary>
    /// A new dealer: Cap'n Cook, who is based at the caravan and starts out locked.
    /// He buys at a 35% premium (CapnCookUpsellPatch).
    /// </summary>
    public sealed class CapnCookNpc : S1API.Entities.NPC
    {
        public const string NpcId = "capn_cook";

        public override bool IsPhysical => true;

        public override bool IsDealer => true;

        public static CapnCookNpc Instance { get; private set; }

        protected override void ConfigurePrefab(NPCPrefabBuilder builder)
        {
            // Tries "Caravan" first, then "Jane's Caravan". If neither building exists, home stays
            // null and the dealer gets no home.
            var home = Building.GetByName("Caravan") ?? Building.GetByName("Jane's Caravan");
            builder.WithIdentity(NpcId, "Cap'n", "Cook")
                   .WithSpawnPosition(CapnCook.Inside)
                   .WithVoice("crackhead", 1.12f)
                    .WithDealerDefaults(dd =>
                    {
                        dd.WithSigningFee(CapnCook.Fee)
                          .WithCut(CapnCook.Cut)
                          .WithDealerType(DealerType.PlayerDealer)
                          .AllowInsufficientQuality(true)
                          .AllowExcessQuality(true);

                        if(home != null)
                        {
                            dd.WithHome(home);
                        }
                    });

            builder.WithRelationshipDefaults(r => r
                .WithDelta(2.5f)
                .SetUnlocked(false)
                .SetUnlockType(NPCRelationship.UnlockType.DirectApproach))
                   .WithSchedule(plan => plan
                       .EnsureDealSignal()
                       .WalkTo(CapnCook.Door, 700, walk: true));
        }

        protected override void OnCreated()
        {
            try
            {
                base.OnCreated();
                // Instance is set only after base.OnCreated returns; if the base call throws, the
                // catch logs the error and Instance stays as it was.
                Instance = this;

                Color hair = new Color(0.48f, 0.38f, 0.28f);
                Appearance
                    .Set<Gender>(0f)
                    .Set<Height>(0.97f)
                    .Set<Weight>(0.12f)
                    .Set<SkinColor>(new Color32(232, 201, 176, 255))
                    .Set<HairColor>(hair)
                    .Set<EyebrowThickness>(0.9f)
                    .Set<EyebrowRestingAngle>(-0.05f)
                    .Set<EyeLidRestingStateLeft>((0.42f, 0.38f))
                    .Set<EyeLidRestingStateRight>((0.42f, 0.38f))
                    .Build();

                // Enabling the schedule is the last step, so an exception while building the
                // appearance leaves the schedule disabled.
                Schedule.Enable();
            }
            catch(Exception ex)
            {
                Mod.Log.Error($"Cap'n Cook setup failed: {ex}");
            }
        }

        protected override void OnDestroyed()
        {
            // Clears Instance only if it still points here, so that a newer instance set before
            // this one is destroyed is kept.
            if(Instance == this) Instance = null;
            base.OnDestroyed();
        }
    }

    // -- The deal --

    [HarmonyPatch(typeof(Dealer), nameof(Dealer.SubmitPayment))]
    internal static class CapnCookUpsellPatch
    {
        /// <summary>
        /// Because payment is passed by ref, the scaled value is what the original method receives;
        /// for example, an Upsell of 1.35 turns 100 into 135.
        /// </summary>
        private static void Prefix(Dealer __instance, ref float payment)
        {
            if(CapnCook.Is(__instance)) payment = payment * CapnCook.Upsell;
        }
    }
}
