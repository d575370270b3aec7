using Godot;
using System;
using System.Threading.Tasks;
using GarleZa.Community;
using GarleZa.Engine;
using GarleZa.Net;

namespace GarleZa.UI
{
	/// <summary>
	/// Browses the shared Hangar: rockets and mods other builders published, plus the
	/// player's own uploads and the identity they are published under.
	/// </summary>
	public partial class CommunityScene : Godot.Control
	{
		private void RefreshHeaderName()
		{
			// The label may not be built yet or may already be freed while callbacks still arrive.
			if (_headerNameLabel == null || !GodotObject.IsInstanceValid(_headerNameLabel))
			{
				return;
			}
			string name;
			bool pending = false;
			try
			{
				CommunityIdentity identity = _client.Identity;
				// A placeholder name is never shown as-is; the header asks the player to set one
				// instead.
				name = PlayerNames.IsPlaceholder(identity.DisplayName) ? Loc.T("Set your name") : identity.DisplayName;
				pending = identity.DisplayNamePending;
			}
			catch (CommunityIdentityRecoveryException)
			{
				// Pending stays false here, so the label keeps the secondary colour and plain
				// tooltip.
				name = Loc.T("Identity needs restoring");
			}
			_headerNameLabel.Text = name;
			// Shrink-to-fit between the text's own width and the cap, so a short
			// name does not leave a gap and a long one cannot overflow the bar.
			float textWidth = AppTheme.SansFont.GetStringSize(name, HorizontalAlignment.Left, -1.0f,
				AppTheme.FontSize(12)).X;
			// Example: a text width of 80 with a 200 cap gives 81; a text width of 300 is held at
			// 200.
			_headerNameLabel.CustomMinimumSize = new Vector2(Mathf.Min(textWidth + 1.0f, AppTheme.S(HeaderNameMaxWidth)), 0.0f);
			// The full name (and the sync state) on hover.
			_headerNameLabel.TooltipText = pending ? Loc.F("{0} (reaches the Hangar when you are online)", name) : name;
			UiThemeBinding.AddUiColorOverride(_headerNameLabel, "font_color",
				pending ? AppTheme.Warning : AppTheme.TextSecondary);
			if (_headerNameKey != null)
			{
				_headerNameKey.TooltipText = Loc.F("Change your name ({0})", name);
			}
		}

		private void OpenNameDialog()
		{
			CommunityNameDialog.Open(this, _client, () =>
			{
				// The dialog can close after this scene has been freed; touching members then
				// would fail.
				if (!GodotObject.IsInstanceValid(this))
				{
					return;
				}
				// A name was just set through the dialog, so the previous sync problem no longer
				// describes it.
				_nameSyncProblem = null;
				RefreshHeaderName();
				// A null _mineItems means the Mine data has not loaded, and there is nothing to
				// redraw yet.
				if (_tab == Tab.Mine && _mineItems != null)
				{
					ShowMine();
				}
			});
		}

		/// <summary>
		/// The identity file was just replaced; forget the client cached against the old
		/// one and redraw whatever the tab shows.
		/// </summary>
		private void AfterIdentityChanged()
		{
			if (!GodotObject.IsInstanceValid(this))
			{
				return;
			}
			// The replaced identity file may carry any account, so the cached profile is
			// wrong as well.
			_client = new CommunityClient();
			_profile = null;
			_mineItems = null;
			_mineMods = null;
			RefreshHeaderName();
			// The Mine lists were just cleared, so they are reloaded rather than redrawn.
			if (_tab == Tab.Mine)
			{
				LoadMine();
			}
		}

		/// <summary>
		/// Syncs the name and fetches the signed-in account behind the PROFILE tab.
		/// Best-effort: the tab still works without it.
		/// </summary>
		private async Task LoadProfileAsync()
		{
			// The outcome is what the tab and the header explain when the name did not
			// go through.
			string problem = await PlayerProfileHost.SyncQuietly(_client);
			// Stored before the profile fetch, so the problem is shown even when the fetch below
			// fails. Null means the last sync raised no problem and clears an earlier one.
			_nameSyncProblem = problem;
			try
			{
				CommunityIdentity identity = _client.Identity;
				// What went up is kept next to the answer: the player may rename themselves
				// while this is on the wire, and the answer then describes an identity that is
				// no longer the one to show.
				(string Name, bool Pending) asked = (identity.DisplayName, identity.DisplayNamePending);
				_profile = await _client.ProfileAsync(_cancel.Token);
				// Tuple equality compares both name and pending flag. If either changed while the
				// request was out, the server's name is not adopted, but the fetched profile is
				// still kept for the stats.
				if (asked == (identity.DisplayName, identity.DisplayNamePending))
				{
					PlayerProfileHost.Profile.AdoptServerName(identity, _profile);
				}
			}
			catch (Exception e) when (e is not OperationCanceledException)
			{
				// Unreachable or an older server: the tab simply hides the account block.
				_profile = null;
			}
		}

		/// <summary>
		/// The profile section: the name you publish under, the account stats when the
		/// server answered, any name sync problem, and the identity backup, restore and
		/// key-reset actions.
		/// </summary>
		private Control ProfileCard()
		{
			PanelContainer card = UiKit.Card(18, 14);
			card.Name = "ProfileCard";
			card.SizeFlagsHorizontal = SizeFlags.ExpandFill;
			VBoxContainer root = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
			root.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
			card.AddChild(root);
			CommunityIdentity identity;
			try
			{
				identity = _client.Identity;
			}
			catch (CommunityIdentityRecoveryException e)
			{
				// The identity exists but cannot be used: show the reason instead of going dead.
				root.AddChild(UiKit.BodyLabel(Loc.T(e.Message), 12, AppTheme.Warning));
				// Without a usable identity there is no name to edit and nothing to back up, so
				// the card holds only the reason.
				return card;
			}
			bool placeholder = PlayerNames.IsPlaceholder(identity.DisplayName);

			HBoxContainer nameRow = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
			nameRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
			VBoxContainer nameCol = new VBoxContainer
			{
				SizeFlagsHorizontal = SizeFlags.ExpandFill,
				SizeFlagsVertical = SizeFlags.ShrinkCenter,
			};
			nameCol.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(2)));
			Label nameLabel = UiKit.HeadingLabel(placeholder ? Loc.T("Choose your name") : identity.DisplayName,
				16, AppTheme.TextPrimary, false);
			// Never the thing that sizes the card: a long name truncates.
			nameLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
			nameLabel.ClipText = true;
			nameCol.AddChild(nameLabel);
			CommunityProfile profile = _profile;
			string accountLine = profile != null
				? Loc.F("Creator since {0} · {1} · {2}",
					profile.CreatedDay,
					Loc.P(profile.RocketCount, "{0} rocket", "{0} rockets"),
					Loc.P(profile.ModCount, "{0} mod", "{0} mods"))
				: placeholder
					? Loc.T("Uploads currently show \"Rocket Builder\".")
					: Loc.T("Your name on every upload and in multiplayer.");
			nameCol.AddChild(UiKit.BodyLabel(accountLine, 11, AppTheme.TextSecondary));
			nameRow.AddChild(nameCol);
			Button changeButton = UiKit.OutlinedButton(placeholder ? Loc.T("SET NAME") : Loc.T("CHANGE NAME"),
				OpenNameDialog);
			changeButton.SizeFlagsVertical = SizeFlags.ShrinkCenter;
			if (CompactLayout && AppTheme.IsPortrait)
			{
				// In the narrow portrait column the button takes its own line below the name.
				changeButton.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
				root.AddChild(nameRow);
				root.AddChild(changeButton);
			}
			else
			{
				nameRow.AddChild(changeButton);
				root.AddChild(nameRow);
			}
			// Why the chosen name has not reached the server yet, said where the name is edited.
			if (_nameSyncProblem != null)
			{
				root.AddChild(UiKit.BodyLabel(Loc.T(_nameSyncProblem), 11, AppTheme.Warning));
			}
			else if (identity.DisplayNamePending)
			{
				root.AddChild(UiKit.BodyLabel(
					Loc.T("Your new name reaches the Hangar the next time you are online here."), 11, AppTheme.Warning));
			}

			root.AddChild(UiKit.DimRule());
			root.AddChild(UiKit.SectionLabel(Loc.T("IDENTITY BACKUP"), false));
			string backedUp = identity.BackedUpAt;
			// Only the first ten characters are shown as the day. A null or shorter value counts
			// as not backed up and turns the line into a warning.
			string backupDay = backedUp != null && backedUp.Length >= 10 ? backedUp.Substring(0, 10) : null;
			Label backupLine = UiKit.BodyLabel(backupDay != null
					? Loc.F("Backed up on {0}. Keep that file private: it controls your uploads.", backupDay)
					: Loc.T("Not backed up. Your uploads are tied to this device: if you lose it or reinstall the game, you can no longer update or unpublish them. A backup file lets you restore them anywhere."),
				12, backupDay != null ? AppTheme.TextSecondary : AppTheme.Warning);
			root.AddChild(backupLine);
			// The three actions in a wrapping row.
			HFlowContainer actions = new HFlowContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
			actions.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(8)));
			actions.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(8)));
			actions.AddChild(UiKit.OutlinedButton(Loc.T("BACK UP"), () => CommunityIdentityActions.Backup(this, _client,
				() =>
				{
					// The Mine list is redrawn only when it is on screen and already loaded.
					if (GodotObject.IsInstanceValid(this) && _tab == Tab.Mine && _mineItems != null)
					{
						ShowMine();
					}
				}), null, backupDay == null));
			actions.AddChild(UiKit.OutlinedButton(Loc.T("RESTORE"), () => CommunityIdentityActions.Restore(this,
				AfterIdentityChanged)));
			actions.AddChild(UiKit.OutlinedButton(Loc.T("RESET KEY"), () => CommunityIdentityActions.ResetKey(this, _client,
				() =>
				{
					if (GodotObject.IsInstanceValid(this) && _tab == Tab.Mine && _mineItems != null)
					{
						ShowMine();
					}
				}), null, false, true));
			root.AddChild(actions);
			return card;
		}

		/// <summary>
		/// Opens one of the sheet's dialogs from the dev tools: "name", "backup", or
		/// otherwise the key reset, switching to the Mine tab first.
		/// </summary>
		public void DevOpenProfileDialog(string which)
		{
			// The dialogs are opened over the Mine tab, so it is shown first.
			if (_tab != Tab.Mine)
			{
				DevShowMineDemo();
			}
			if (which == "name")
			{
				OpenNameDialog();
			}
			else if (which == "backup")
			{
				CommunityIdentityActions.Backup(this, _client, null);
			}
			else
			{
				CommunityIdentityActions.ResetKey(this, _client, () => { });
			}
		}
	}
}
