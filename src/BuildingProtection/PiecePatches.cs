/*
 * Harmony patches that make protected building work on each machine. While Protect is on, placing
 * or repairing a piece stamps its ZDO with creator 8008135, infinite health and a "protected"
 * flag. Build actions then restore the tool's stamina cost and set its durability to 100. Pieces
 * with the flag skip wear, keep fireplaces fueled and show a blue health bar. Pieces with creator
 * 8008135 ignore damage RPCs and are not destroyed unless CreatorID is also 8008135.
 */
using HarmonyLib;
using UnityEngine;

namespace BuildingProtection;

public class PiecePatches
{
	[HarmonyPatch(typeof(Fireplace), nameof(Fireplace.UpdateFireplace))]
	private static class FireplaceUpdateFireplacePrefix
	{
		/// <summary>
		/// Takes over UpdateFireplace only for protected fireplaces this client owns: fuel is
		/// raised to m_maxFuel, only the visual state is updated, and the original is skipped.
		/// Fireplaces with no start fuel whose name lacks "fire" fall through to the normal update.
		/// </summary>
		private static bool Prefix(ref Fireplace __instance)
		{
			if (__instance.m_nview.IsValid() && __instance.m_nview.GetZDO().GetBool("protected") && __instance.m_nview.IsOwner())
			{
				if (__instance.m_startFuel <= 0f && !__instance.m_name.Contains("fire"))
				{
					return true;
				}
				if (__instance.m_nview.GetZDO().GetFloat("fuel") <= __instance.m_maxFuel)
				{
					__instance.m_nview.GetZDO().Set("fuel", __instance.m_maxFuel);
				}
				__instance.UpdateState();
				return false;
			}

			return true;
		}
	}

	[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Repair))]
	private static class WearNTearRepairPostfix
	{
		private static void Postfix(ref WearNTear __instance)
		{
			// Repairing an unprotected piece while Protect is on converts it with the same
			// stamping as SetCreator, plus a floating "Protected" label at the piece.
			if (__instance.m_nview.IsValid() && BuildingProtection.Protect && !__instance.m_nview.GetZDO().GetBool("protected"))
			{
				Piece component = __instance.GetComponentInParent<Piece>();
				__instance.m_nview.GetZDO().Set(Piece.m_creatorHash, 8008135L);
				__instance.m_nview.GetZDO().Set("health", float.PositiveInfinity);
				__instance.m_nview.GetZDO().Set("protected", true);
				// These two are component fields, not ZDO values, so they hold only on this
				// client; Piece.Awake reapplies them from the flag.
				component.m_targetNonPlayerBuilt = false;
				component.m_canBeRemoved = false;
				Chat.instance.AddInworldText(null, 8008135L, component.transform.localPosition, Talker.Type.Normal, "", "Protected");
			}
		}
	}

	[HarmonyPatch(typeof(Hud), nameof(Hud.UpdateCrosshair))]
	private static class HudUpdateCrosshairPostfix
	{
		/// <summary>
		/// Runs after the original crosshair update so its color wins. Light blue marks a protected
		/// piece; yellow marks any other piece that has WearNTear.
		/// </summary>
		private static void Postfix(ref Hud __instance, ref Player player)
		{
			Piece hoveringPiece = player.GetHoveringPiece();
			if (hoveringPiece && hoveringPiece.m_nview.IsValid())
			{
				bool isProtected = hoveringPiece.m_nview.GetZDO().GetBool("protected");
				WearNTear component = hoveringPiece.GetComponent<WearNTear>();
				if (component && isProtected)
				{
					__instance.m_pieceHealthBar.SetColor(new Color(0.0f, 0.66f, 1f));
				}

				if (component && !isProtected)
				{
					__instance.m_pieceHealthBar.SetColor(Color.yellow);
				}
			}
		}
	}

	[HarmonyPatch(typeof(Player), nameof(Player.Repair))]
	private static class PlayerRepairPostfix
	{
		/// <summary>
		/// While Protect is on, adds back the attack's stamina cost and sets durability to 100. The
		/// PlacePiece and RemovePiece postfixes below repeat this body.
		/// </summary>
		private static void Postfix(ref Player __instance)
		{
			if (BuildingProtection.Protect)
			{
				ItemDrop.ItemData rightItem = __instance.GetRightItem();
				if (rightItem != null)
				{
					__instance.UseStamina(-rightItem.m_shared.m_attack.m_attackStamina);
				}
				if (rightItem.m_durability != 100f)
				{
					rightItem.m_durability = 100f;
				}
			}
		}
	}

	[HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
	private static class PlayerPlacePiecePostfix
	{
		private static void Postfix(ref Player __instance)
		{
			if (BuildingProtection.Protect)
			{
				ItemDrop.ItemData rightItem = __instance.GetRightItem();
				if (rightItem != null)
				{
					__instance.UseStamina(-rightItem.m_shared.m_attack.m_attackStamina);
				}
				if (rightItem.m_durability != 100f)
				{
					rightItem.m_durability = 100f;
				}
			}
		}
	}

	[HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
	private static class PlayerRemovePiecePostfix
	{
		private static void Postfix(ref Player __instance)
		{
			if (BuildingProtection.Protect)
			{
				ItemDrop.ItemData rightItem = __instance.GetRightItem();
				if (rightItem != null)
				{
					__instance.UseStamina(-rightItem.m_shared.m_attack.m_attackStamina);
				}
				if (rightItem.m_durability != 100f)
				{
					rightItem.m_durability = 100f;
				}
			}
		}
	}

	[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateWear))]
	private static class WearNTearUpdateWearPatch
	{
		private static bool Prefix(ref WearNTear __instance)
		{
			// Returning false skips wear for protected pieces; pieces whose view is invalid run
			// the original.
			return !__instance.m_nview.IsValid() || !__instance.m_nview.GetZDO().GetBool("protected");
		}
	}

	[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.ShouldUpdate))]
	private static class WearNTearShouldUpdatePatch
	{
		private static bool Prefix(ref WearNTear __instance)
		{
			// Returning false skips the original for protected pieces, and for unprotected ones at
			// most 30 seconds old (m_createTime of 0 or more); otherwise the original decides.
			return (!__instance.m_nview.IsValid() || !__instance.m_nview.GetZDO().GetBool("protected")) && (__instance.m_createTime < 0f || Time.time - __instance.m_createTime > 30f);
		}
	}

	[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Destroy))]
	private static class WearNTearDestroyPrefix
	{
		private static bool Prefix(ref WearNTear __instance)
		{
			// Any piece with creator 8008135 is kept unless CreatorID is also 8008135, which the
			// host's protect-on path sets.
			if (__instance.m_nview.GetZDO().GetLong(Piece.m_creatorHash) == 8008135L && BuildingProtection.CreatorID != 8008135L)
			{
				return false;
			}

			return true;
		}
	}

	[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage))]
	private static class WearNTearDamagePatch
	{
		private static bool Prefix(ref WearNTear __instance)
		{
			// Damage RPCs on pieces whose creator is 8008135 are dropped before the original runs.
			return __instance.m_nview.GetZDO().GetLong(Piece.m_creatorHash) != 8008135L;
		}
	}

	[HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
	private static class PlayerRemovePiecePrefix
	{
		private static void Prefix(ref Player __instance)
		{
			// Before RemovePiece runs, casts a 50-unit ray from the camera limited by the player's
			// place distance. A hit piece with creator 8008135 is made removable, but only while
			// Protect is on.
			if (Physics.Raycast(GameCamera.instance.transform.position, GameCamera.instance.transform.forward, out RaycastHit hitInfo, 50f, __instance.m_removeRayMask) && Vector3.Distance(hitInfo.point, __instance.m_eye.position) < __instance.m_maxPlaceDistance)
			{
				Piece componentInParent = hitInfo.collider.GetComponentInParent<Piece>();
				if (componentInParent && !componentInParent.m_canBeRemoved && componentInParent.m_nview.GetZDO().GetLong(Piece.m_creatorHash) == 8008135L && BuildingProtection.Protect)
				{
					componentInParent.m_canBeRemoved = true;
				}
			}
		}
	}

	[HarmonyPatch(typeof(Piece), nameof(Piece.Awake))]
	private static class PieceAwakePatch
	{
		private static void Postfix(ref Piece __instance)
		{
			if (__instance.m_nview != null && __instance.m_nview.IsValid() && __instance.m_nview.GetZDO().GetBool("protected"))
			{
				__instance.m_targetNonPlayerBuilt = false;
				__instance.m_canBeRemoved = false;
				__instance.m_nview.GetZDO().Set("health", float.PositiveInfinity);
			}
		}
	}

	[HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
	private static class PieceDropResourcesPrefix
	{
		private static void Prefix(ref Piece __instance)
		{
			// Arms the one-shot flag so that the next IsPlacedByPlayer call runs its original
			// check.
			if (__instance.GetCreator() == 8008135L)
			{
				BuildingProtection.CreatorSwitch = true;
			}
		}
	}

	[HarmonyPatch(typeof(Piece), nameof(Piece.IsPlacedByPlayer))]
	private static class PiecePlacedByPlayerPatch
	{
		/// <summary>
		/// Reads the creator from the ZDO when the view is valid, otherwise from GetCreator. A
		/// pending CreatorSwitch is cleared and lets the original run. Otherwise creator 0 or
		/// 8008135 skips the original, leaving the result false; e.g. a protected piece is not
		/// treated as player-placed.
		/// </summary>
		private static bool Prefix(ref Piece __instance)
		{
			long creatorID = __instance.GetCreator();
			if (__instance.m_nview.IsValid())
			{
				creatorID = __instance.m_nview.GetZDO().GetLong(Piece.m_creatorHash);
			}

			if (BuildingProtection.CreatorSwitch)
			{
				BuildingProtection.CreatorSwitch = false;
				return true;
			}

			return creatorID != 8008135L && creatorID != 0L;
		}
	}

	[HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
	private static class PieceSetCreatorPatch
	{
		/// <summary>
		/// After every SetCreator: with Protect on, the creator is overwritten with 8008135 and the
		/// piece is stamped as protected. With Protect off, the local player's ID is written and
		/// also stored in CreatorID, so Destroy again refuses pieces whose creator is 8008135.
		/// </summary>
		private static void Postfix(ref Piece __instance)
		{
			if (__instance.m_nview != null)
			{
				if (BuildingProtection.Protect)
				{
					__instance.m_nview.GetZDO().Set(Piece.m_creatorHash, 8008135L);
					__instance.m_nview.GetZDO().Set("health", float.PositiveInfinity);
					__instance.m_nview.GetZDO().Set("protected", true);
					__instance.m_targetNonPlayerBuilt = false;
					__instance.m_canBeRemoved = false;
				}

				if (!BuildingProtection.Protect)
				{
					long playerID = Game.instance.GetPlayerProfile().GetPlayerID();
					BuildingProtection.CreatorID = playerID;
					__instance.m_nview.GetZDO().Set(Piece.m_creatorHash, playerID);
					__instance.m_canBeRemoved = true;
				}
			}
		}
	}
}
