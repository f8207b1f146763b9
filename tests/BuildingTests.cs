/*
 * Runs building in the in-process LocalGame, with protection switched by chat command, and checks
 * what the plug-in does to pieces. A protected piece should get creator ID 8008135, infinite
 * health kept in its ZDO, a "protected" flag and no removal. Building, repairing or removing in
 * protected mode should cost the tool neither stamina nor durability. Every test shares
 * LocalGame's one player and the plug-in's static mode, so a mode left on carries into the next
 * test; tests therefore set the mode through BuildWhile or Command before they act.
 */
using UnityEngine;
using Xunit;

namespace Tests;

public class BuildingTests
{
	private static readonly Player Player = LocalGame.Player;

	/// <summary>
	/// In a local game the chat command switches the mode at once. LocalGame.Build then places each
	/// piece 3 m further along x than the last, so pieces stand apart.
	/// </summary>
	private static Piece BuildWhile(bool protect, bool fireplace = false)
	{
		LocalGame.Command(protect ? "protect on" : "protect off");
		return LocalGame.Build(fireplace);
	}

	private static float Health(Piece piece) => piece.GetComponent<WearNTear>()!.GetHealth();

	[Fact]
	public void Building_while_protected_marks_the_piece_and_spares_the_tool()
	{
		float stamina = Player.m_stamina;
		Piece piece = BuildWhile(true);
		Assert.Equal(8008135L, piece.GetCreator());
		Assert.Equal(float.PositiveInfinity, Health(piece));
		Assert.True(piece.m_nview.GetZDO().GetBool("protected"));
		Assert.False(piece.m_canBeRemoved);
		Assert.Equal(stamina, Player.m_stamina);
		Assert.Equal(100f, Player.GetRightItem().m_durability);

		Piece own = BuildWhile(false);
		Assert.Equal(Game.instance.GetPlayerProfile().GetPlayerID(), own.GetCreator());
		Assert.True(own.m_canBeRemoved);
		Assert.True(Player.GetRightItem().m_durability < 100f);
	}

	[Fact]
	public void A_protected_piece_takes_no_damage_or_wear_and_is_removed_only_in_protected_mode()
	{
		Piece piece = BuildWhile(true);
		Piece own = BuildWhile(false);
		LocalGame.Aim(piece);
		// Aim sets the camera 3 m in front of the protected piece, so this damage reaches it
		// through the hovering ray, yet its infinite health must stay unchanged.
		Player.GetHoveringPiece()!.GetComponent<WearNTear>()!.RPC_Damage(0L, 500f);
		// Wear starts only 30 s after placement. Of the 60 one-second steps, steps 31 to 60 each
		// take a point, so the unprotected piece ends at 100 - 30 = 70.
		LocalGame.Wait(60, piece, own);
		Assert.Equal(float.PositiveInfinity, Health(piece));
		Assert.Equal(70f, Health(own));

		LocalGame.Aim(piece);
		// With protect off, the removal must be refused and the piece left standing.
		Player.RemovePiece();
		Assert.True(piece);
		LocalGame.Command("protect on");
		LocalGame.Aim(piece);
		// In protected mode the same removal must succeed, give the cost back and leave the tool's
		// durability untouched.
		Assert.Contains("resources returned", LocalGame.Capture(Player.RemovePiece));
		Assert.False(piece);
		Assert.Equal(100f, Player.GetRightItem().m_durability);

		LocalGame.Command("protect off");
		// 70 damage takes the worn 70 points to 0, and reaching zero destroys the piece.
		own.GetComponent<WearNTear>()!.RPC_Damage(0L, 70f);
		Assert.False(own);
		Piece removable = BuildWhile(false);
		LocalGame.Aim(removable);
		Player.RemovePiece();
		Assert.False(removable);
	}

	[Fact]
	public void Repairing_in_protected_mode_protects_the_piece()
	{
		Piece piece = BuildWhile(false);
		LocalGame.Command("protect on");
		LocalGame.Aim(piece);
		// The captured output must hold the plug-in's "Protected" note. Repairing here also turns
		// the piece into a protected one with creator 8008135.
		Assert.Contains("] Protected", LocalGame.Capture(Player.Repair));
		Assert.Equal(100f, Player.GetRightItem().m_durability);
		Assert.Equal(8008135L, piece.GetCreator());
		Assert.False(piece.m_canBeRemoved);
	}

	[Fact]
	public void A_protected_fireplace_stays_full_and_an_unprotected_one_burns_down()
	{
		Piece fire = BuildWhile(true, fireplace: true);
		Piece own = BuildWhile(false, fireplace: true);
		// Twenty seconds at 5 s per unit would burn 4 units, more than the 3 the unprotected
		// fireplace starts with. MathF.Max holds it at 0, and UpdateState marks it out. The
		// protected one must read the 10 of m_maxFuel.
		LocalGame.Wait(20, fire, own);
		Assert.Equal(10f, fire.m_nview.GetZDO().GetFloat("fuel"));
		Assert.Equal(0f, own.m_nview.GetZDO().GetFloat("fuel"));
		Assert.False(own.GetComponent<Fireplace>()!.m_burning);
	}

	[Fact]
	public void The_health_bar_is_blue_over_a_protected_piece_and_yellow_over_another()
	{
		Piece piece = BuildWhile(true);
		Piece own = BuildWhile(false);
		LocalGame.Aim(piece);
		// Hud's UpdateCrosshair in the stub sets only the bar's value, so the colours asserted
		// here must be set by the plug-in.
		Hud.instance.UpdateCrosshair(Player);
		Assert.Equal(new Color(0f, 0.66f, 1f), Hud.instance.m_pieceHealthBar.m_color);
		LocalGame.Aim(own);
		Hud.instance.UpdateCrosshair(Player);
		Assert.Equal(Color.yellow, Hud.instance.m_pieceHealthBar.m_color);
	}

	[Fact]
	public void A_piece_loaded_protected_is_protected_on_awake()
	{
		GameObject obj = new("loaded");
		// The flag is written before Awake, and no WearNTear is added. The infinite health read
		// below must therefore be written while Piece.Awake runs.
		obj.AddComponent<ZNetView>().GetZDO().Set("protected", true);
		Piece piece = obj.AddComponent<Piece>();
		piece.Awake();
		Assert.False(piece.m_canBeRemoved);
		Assert.False(piece.m_targetNonPlayerBuilt);
		Assert.Equal(float.PositiveInfinity, piece.m_nview.GetZDO().GetFloat("health"));
	}

	[Fact]
	public void A_protected_piece_is_destroyed_only_in_protected_mode()
	{
		Piece piece = BuildWhile(true);
		LocalGame.Command("protect off");
		// With protect off, Destroy must leave a protected piece standing.
		piece.GetComponent<WearNTear>()!.Destroy();
		Assert.True(piece);
		LocalGame.Command("protect on");
		piece.GetComponent<WearNTear>()!.Destroy();
		Assert.False(piece);
	}

	[Theory]
	[InlineData(8008135L, false)]
	[InlineData(0L, false)]
	[InlineData(42L, true)]
	public void Only_a_player_s_own_piece_counts_as_placed_by_a_player(long creator, bool placed)
	{
		Piece piece = BuildWhile(false);
		// Overwrites the creator after building, so only the ID decides. 0 and the protection ID
		// 8008135 must count as not placed by a player, while 42 counts as placed.
		piece.m_nview.GetZDO().Set(Piece.m_creatorHash, creator);
		Assert.Equal(placed, piece.IsPlacedByPlayer());
	}

	[Fact]
	public void A_protected_fireplace_without_start_fuel_or_fire_in_its_name_burns()
	{
		Piece torch = BuildWhile(true, fireplace: true);
		Fireplace fireplace = torch.GetComponent<Fireplace>()!;
		// These changes come after Awake has already stored 3 units of fuel, so the wait starts
		// from 3. Five seconds at 5 s per unit burn 1 unit, leaving 2.
		fireplace.m_startFuel = 0f;
		fireplace.m_name = "$piece_groundtorch";
		LocalGame.Wait(5, torch);
		Assert.Equal(2f, torch.m_nview.GetZDO().GetFloat("fuel"), 3);
	}
}
