/*
 * Runs a set of MainWindow tasks through the shared _api client: polling calls to ring for a new
 * incoming one, a deferred startup refresh of presence, events, rooms and contacts, a modal dialog
 * for creating a room, and admin kick and ban actions. Each network step catches its own failures
 * and reports them through Announce or ReportMonitorError. Rooms are reloaded after every
 * successful create, kick or ban. Minimizing the window while push-to-talk is live or waiting for
 * the floor releases it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace QuaroNia
{
	public partial class MainWindow : Window
	{
		private async Task PollCallsAsync()
		{
			try
			{
				List<CallDto> list = await this._api.ListCallsAsync();
				List<CallDto> calls = list;
				CallDto activeCall = null;
				if (calls != null)
				{
					// The first ringing or accepted call in server order wins; a null or empty
					// list leaves activeCall null, and the banner is then updated with null.
					for (int i = 0; i < calls.Count; i++)
					{
						if (calls[i].state == "ringing" || calls[i].state == "accepted")
						{
							activeCall = calls[i];
							break;
						}
					}
				}
				// Rings only for a ringing call aimed at the signed-in user whose id differs from
				// the tracked _activeCall. If _activeCall has id 7 and the poll still lists call 7
				// ringing, nothing replays. The flag is computed before UpdateCallBanner runs, so
				// changes it makes to _activeCall don't affect it.
				bool showRingDialog = activeCall != null && activeCall.state == "ringing" && this._me != null && activeCall.callee_id == this._me.id && (this._activeCall == null || this._activeCall.id != activeCall.id);
				this.UpdateCallBanner(activeCall);
				if (showRingDialog)
				{
					// A failure to prepare audio is ignored so the earcon, timer and announcement
					// still happen.
					try
					{
						await this.EnsureAudioReadyWithPrefsAsync();
					}
					catch
					{
					}
					this._audio.PlayEarconFireAndForget("ring");
					this.StartWatchdogRing();
					// The UTC ring start is stored whenever ringing begins, while the ring timer
					// starts only if it exists.
					this._ringStartedAt = DateTime.UtcNow;
					if (this._ringTimer != null)
					{
						this._ringTimer.Start();
					}
					this.Announce((activeCall.video ? ("Chamada de vídeo recebida de " + this.ResolveUserName(activeCall.caller_id)) : ("Chamada recebida de " + this.ResolveUserName(activeCall.caller_id))) + ". Pressione Alt mais A para atender ou Alt mais D para recusar.", polite: true);
				}
			}
			catch
			{
				// chamada já expirou etc
			}
		}

		private async Task DeferredInitAsync()
		{
			try
			{
				// A failed heartbeat is ignored so event polling still runs.
				await this._api.SendPresenceHeartbeatAsync();
			}
			catch
			{
			}
			// Not wrapped in try, so an exception from event polling ends this method before
			// rooms and contacts are loaded.
			await this.PollServerEventsAsync();
			try
			{
				// The room presence ping only happens when a room is joined, and its failure
				// doesn't stop the tab loads below.
				if (!string.IsNullOrEmpty(this._joinedRoomId))
				{
					try
					{
						await this._api.PingRoomPresenceAsync(this._joinedRoomId);
					}
					catch
					{
					}
				}
				// Tab 0 loads recordings, messages and the room list. The calls and the open
				// conversation's history are polled by PollUpdatesAsync on the same tick.
				if (this._tabs.SelectedIndex == 0)
				{
					await this.LoadRoomRecordingsAsync(false);
					await this.LoadRoomMessagesAsync(false);
					await this.LoadRoomsAsync();
				}
				// Contact statuses refresh only on tabs 1 and 2; other tabs skip this step.
				if (this._tabs.SelectedIndex == 1 || this._tabs.SelectedIndex == 2)
				{
					await this.RefreshContactStatusesAsync();
				}
				// Incoming private push-to-talk is checked whatever tab is selected.
				await this.PollIncomingPrivatePttAsync();
			}
			catch (Exception ex)
			{
				// Written to erros.log like the other poll failures; the next tick runs the steps again.
				this.ReportMonitorError(ex);
			}
		}

		private async Task ShowRoomCreationDialogAsync()
		{
			Window dlg = new Window
			{
				Title = "Criar sala",
				Width = 600.0,
				Height = 460.0,
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
				Owner = this,
				Background = (Brush)FindResource("BgSolidBrush"),
				FontFamily = new FontFamily("Segoe UI"),
				FontSize = 14.0
			};
			StackPanel panel = new StackPanel
			{
				Margin = new Thickness(22.0)
			};
			StackPanel audioPanel = new StackPanel();
			// The editor puts its controls into audioPanel from the default room audio; its Read
			// result is sent when Criar is pressed.
			RoomAudioEditor audioEditor = BuildRoomAudioEditor(audioPanel, RoomAudioDto.Default());
			TextBox txt = new TextBox();
			AutomationProperties.SetName(txt, "Nome da sala");
			// Target links the label to the box for access-key focus, and the automation name
			// gives screen readers the field name.
			Label lblLong = new Label
			{
				Content = "Nome da sala",
				Target = txt
			};
			PasswordBox pwd = new PasswordBox();
			AutomationProperties.SetName(pwd, "Senha da sala");
			Label lblPassword = new Label
			{
				Content = "Senha da sala (opcional)",
				Target = pwd,
				Margin = new Thickness(0.0, 4.0, 0.0, 0.0)
			};
			Button btnOk = new Button
			{
				Content = "Criar",
				IsDefault = true,
				Margin = new Thickness(0.0, 16.0, 0.0, 0.0),
				Padding = new Thickness(16.0, 6.0, 16.0, 6.0),
				HorizontalAlignment = HorizontalAlignment.Stretch
			};
			Button btnCancel = new Button
			{
				Content = "Cancelar",
				IsCancel = true,
				Margin = new Thickness(0.0, 6.0, 0.0, 0.0),
				Padding = new Thickness(16.0, 6.0, 16.0, 6.0),
				HorizontalAlignment = HorizontalAlignment.Stretch
			};
			btnCancel.Click += delegate
			{
				dlg.Close();
			};
			btnOk.Click += async delegate
			{
				// The name is trimmed before the check, so "  ab " becomes "ab" with length 2, is
				// rejected, and the dialog stays open.
				string title = txt.Text.Trim();
				if (title.Length < 3)
				{
					Announce("Informe um nome com pelo menos 3 caracteres.", polite: true);
				}
				else
				{
					try
					{
						// The dialog closes only after the server creates the room, so on an error
						// it stays open with the typed values.
						RoomDto newRoom = await _api.CreateRoomAsync(title, pwd.Password, audioEditor.Read());
						dlg.Close();
						await LoadRoomsAsync();
						await EnterRoomAndConnectAsync(newRoom, true);
						// The null checks guard both notices, and both can be announced for one
						// room.
						if (newRoom != null && newRoom.has_password)
						{
							Announce("Sala " + newRoom.title + " criada com senha. Quem quiser entrar vai precisar digitar a senha.");
						}
						if (newRoom != null && newRoom.temporary)
						{
							Announce("Sala " + newRoom.title + " criada. Como você não é administrador, ela será excluída automaticamente quando você sair do servidor.");
						}
					}
					catch (Exception ex)
					{
						Announce("Erro ao criar sala: " + ex.Message, polite: true);
					}
				}
			};
			dlg.Loaded += delegate
			{
				txt.Focus();
			};
			panel.Children.Add(lblLong);
			panel.Children.Add(txt);
			panel.Children.Add(lblPassword);
			panel.Children.Add(pwd);
			panel.Children.Add(audioPanel);
			panel.Children.Add(btnOk);
			panel.Children.Add(btnCancel);
			dlg.Content = panel;
			// ShowDialog blocks until close while the async Click handlers run, and the method has
			// no await of its own.
			dlg.ShowDialog();
		}

		private async Task AdminKickFromVoiceRoomAsync(string email, string accountId, string label)
		{
			try
			{
				await this._api.AdminKickAsync(email, accountId);
				// The label is used when given, otherwise the email.
				this.Announce((label ?? email) + " foi chutado do servidor.", polite: true);
				await this.LoadRoomsAsync();
			}
			catch (Exception ex)
			{
				// A failed kick plays the error earcon and leaves the room list as it was.
				this._audio.PlayEarconFireAndForget("error");
				this.Announce("Não foi possível chutar: " + ex.Message, polite: true);
			}
		}

		private async Task ShowAdminBanDialogAsync(string email, string accountId, string label)
		{
			string who = label ?? email;
			Window dlg = new Window
			{
				Title = "Banir " + who,
				Width = 480.0,
				Height = 200.0,
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
				Owner = this,
				Background = (Brush)FindResource("BgSolidBrush"),
				FontFamily = new FontFamily("Segoe UI"),
				FontSize = 14.0
			};
			StackPanel panel = new StackPanel
			{
				Margin = new Thickness(22.0)
			};
			Button btnYes = new Button
			{
				Content = "Sim, banir " + who,
				IsDefault = true,
				Margin = new Thickness(0.0, 16.0, 0.0, 0.0),
				Padding = new Thickness(16.0, 6.0, 16.0, 6.0),
				HorizontalAlignment = HorizontalAlignment.Stretch
			};
			Button btnNo = new Button
			{
				Content = "Cancelar",
				IsCancel = true,
				Margin = new Thickness(0.0, 6.0, 0.0, 0.0),
				Padding = new Thickness(16.0, 6.0, 16.0, 6.0),
				HorizontalAlignment = HorizontalAlignment.Stretch
			};
			btnNo.Click += delegate
			{
				dlg.Close();
			};
			btnYes.Click += async delegate
			{
				// The dialog closes before the ban request, so a failure is reported only by
				// earcon and announcement.
				dlg.Close();
				try
				{
					await this._api.AdminBanAsync(email, accountId);
					this.Announce(who + " foi banido do servidor.", polite: true);
					await this.LoadRoomsAsync();
				}
				catch (Exception ex)
				{
					this._audio.PlayEarconFireAndForget("error");
					this.Announce("Não foi possível banir: " + ex.Message, polite: true);
				}
			};
			dlg.Loaded += delegate
			{
				// Initial focus goes to Cancel rather than the ban button.
				btnNo.Focus();
			};
			panel.Children.Add(btnYes);
			panel.Children.Add(btnNo);
			dlg.Content = panel;
			dlg.ShowDialog();
		}

		/// <summary>
		/// As an async void handler it swallows every exception, so none escapes to the dispatcher.
		/// </summary>
		private async void OnWindowDeactivatedForPttAsync()
		{
			try
			{
				// The polling interval is adjusted on every deactivation, minimized or not.
				this.AdjustPollingInterval();
				// Push-to-talk is released only when the window is minimized and is either live or
				// waiting for the floor.
				if (this.WindowState == WindowState.Minimized && (this._pttLiveActive || this._pttWaitingFloor))
				{
					await this.ReleasePttLiveAsync("Janela minimizada");
				}
			}
			catch
			{
			}
		}
	}
}
