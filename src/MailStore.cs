namespace Selbevan.Client
{
	using System;
	using System.Collections.Generic;
	using UnityEngine;
	using Priviria.V1;

	/// <summary>Mail state - the inbox, the open letter and the postal rules.</summary>
	public class MailStore
	{
		/// <summary>The scene's store - every live session gets its own.</summary>
		public static MailStore For(GameSession session)
		{
			// One store per session is created on first use and kept in the static map.
			if (!Stores.TryGetValue(session, out var store))
			{
				Stores[session] = store = new MailStore(session);
			}
			return store;
		}

		private static readonly Dictionary<GameSession, MailStore> Stores = new Dictionary<GameSession, MailStore>();
		private readonly GameSession session;
		private float noticeUntil;
		private float busyUntil;
		private long wantedId;

		private MailStore(GameSession session)
		{
			this.session = session;
			session.MessageReceived += this.OnMessage;
			session.LogReceived += entry =>
			{
				// Both ordinary and system letter arrivals reload the whole inbox rather than
				// adding the letter locally.
				if (entry.Code == "mail_received" || entry.Code == "mail_received_system")
				{
					this.Query(); // new letter in the inbox
				}
			};
			session.WelcomeReceived += () =>
			{
				// On a new welcome the open letter is dropped and the inbox is reloaded from
				// scratch.
				this.Open = null;
				this.Query();
			};
		}

		/// <summary>Fires when the inbox, the open letter or the notice changes.</summary>
		public event Action Changed;

		/// <summary>Counters above the filter buttons.</summary>
		public int Unread { get; private set; }
		public int Total { get; private set; }

		/// <summary>Received and sent letters.</summary>
		public readonly List<MailSummary> Mails = new List<MailSummary>();

		/// <summary>Postal rules - postage, living time and limits; taken from every inbox that carries them.</summary>
		public MailRulesInfo Rules { get; private set; }

		/// <summary>True when the last inbox came without a reason.</summary>
		public bool Available { get; private set; }

		/// <summary>The open letter.</summary>
		public MailView Open { get; private set; }

		/// <summary>The current action is being waited on - buttons grey out without closing anything.</summary>
		public bool Busy => Time.unscaledTime < this.busyUntil;

		/// <summary>Bumps on every successful shipment.</summary>
		public long SentStamp { get; private set; }

		/// <summary>The short line at the bottom of the inbox.</summary>
		public string Notice { get; private set; } = "";
		public bool NoticeIsError { get; private set; }

		/// <summary>Asks for the inbox.</summary>
		public void Query()
		{
			this.session.Send(new ClientMessage { MailInboxRequest = new MailInboxRequest() });
		}

		/// <summary>Asks for a letter to open.</summary>
		public void Read(long mailId)
		{
			// Remembered so that only the answer for this letter opens it; see the MailView case.
			this.wantedId = mailId;
			this.session.Send(new ClientMessage { MailReadRequest = new MailReadRequest { MailId = mailId } });
		}

		public void Close()
		{
			this.Open = null;
			this.wantedId = 0;
			this.Changed?.Invoke();
		}

		public void Collect(long mailId)
		{
			this.Act(new ClientMessage { MailCollectAttachments = new MailCollectAttachments { MailId = mailId } });
		}

		public void Delete(long mailId)
		{
			this.Act(new ClientMessage { MailDelete = new MailDelete { MailId = mailId } });
		}

		/// <summary>items: the attachment lines; money is the shipped part of the balance.</summary>
		public void Send(string recipient, string subject, string body, long money, IEnumerable<MailAttachmentLine> items)
		{
			var request = new MailSend
			{
				RecipientName = recipient ?? "",
				Subject = subject ?? "",
				Body = body ?? "",
				Money = System.Math.Max(0, money),
			};
			if (items != null)
			{
				request.Items.AddRange(items);
			}
			this.Act(new ClientMessage { MailSend = request });
		}

		private void Act(ClientMessage message)
		{
			// Busy clears either when a MailResult arrives or when these 5 seconds pass.
			this.busyUntil = Time.unscaledTime + 5f; // fallback for transport cases that never answer
			this.session.Send(message);
			this.Changed?.Invoke();
		}

		/// <summary>Estimated postage - base + a unit per attachment line (money counts as one line) + a basis-point share of the money.</summary>
		public long Postage(int itemLines, long money)
		{
			if (this.Rules == null)
			{
				return 0;
			}

			// Money counts as one extra attachment line.
			var units = itemLines + (money > 0 ? 1 : 0);
			var postage = this.Rules.PostageBase + units * this.Rules.PostagePerAttachmentLine;
			if (money > 0)
			{
				// The money share is at least 1 whenever money is sent; 50,000 at 25 bp gives 125,
				// and 100 at 25 bp rounds down to 0 and is raised to 1.
				postage += System.Math.Max(1, money * this.Rules.PostageMoneyBp / 10000);
			}
			return postage;
		}

		/// <summary>Subject - a template key translates, free text is shown as it is.</summary>
		public static string Subject(MailSummary mail)
		{
			if (!string.IsNullOrEmpty(mail.SubjectKey))
			{
				return I18n.Has("mailTemplates." + mail.SubjectKey)
					? I18n.T("mailTemplates." + mail.SubjectKey)
					: mail.SubjectKey;
			}
			return mail.Subject ?? "";
		}

		/// <summary>Body of a system letter - a template key translates, free text is shown as it is.</summary>
		public static string Body(MailView view)
		{
			if (!string.IsNullOrEmpty(view.BodyKey))
			{
				return I18n.Has("mailTemplatesTexts." + view.BodyKey)
					? I18n.T("mailTemplatesTexts." + view.BodyKey)
					: "";
			}
			return view.Body ?? "";
		}

		/// <summary>Sender in words - the system label for system letters, otherwise the sender's name or a placeholder when the sender is gone.</summary>
		public static string Sender(MailSummary mail)
		{
			if (mail.Kind == MailKind.System)
			{
				return I18n.T("mail.system");
			}
			return string.IsNullOrEmpty(mail.SenderName) ? I18n.T("mail.senderGone") : mail.SenderName;
		}

		/// <summary>Remaining seconds until the letter expires, by the server's clock.</summary>
		public long SecondsLeft(MailSummary mail)
		{
			return System.Math.Max(0, (mail.ExpiresAtUnixMs - this.session.ServerNowUnixMs) / 1000);
		}

		/// <summary>Shows a notice below the inbox for six seconds.</summary>
		private void Say(string text, bool isError)
		{
			this.Notice = text;
			this.NoticeIsError = isError;
			this.noticeUntil = Time.unscaledTime + 6f;
		}

		public bool Tick()
		{
			// Returns true only on the call that clears an expired notice, so the caller redraws
			// once.
			if (this.Notice.Length == 0 || Time.unscaledTime < this.noticeUntil)
			{
				return false;
			}
			this.Notice = "";
			return true;
		}

		private void OnMessage(ServerMessage msg)
		{
			switch (msg.PayloadCase)
			{
				case ServerMessage.PayloadOneofCase.MailInbox:
					var box = msg.MailInbox;
					this.Available = string.IsNullOrEmpty(box.Reason);
					this.Mails.Clear();
					this.Mails.AddRange(box.Mails);
					this.Unread = box.Unread;
					this.Total = box.Total;
					// An inbox without rules keeps the previous rules, so Postage keeps working.
					if (box.Rules != null)
					{
						this.Rules = box.Rules;
					}
					// The summary of the open letter is updated from the fresh list (e.g. after an
					// attachment was taken).
					if (this.Open?.Mail != null) // the open letter is read from the fresh list (e.g. after an attachment was taken)
					{
						foreach (var m in this.Mails)
						{
							if (m.Id == this.Open.Mail.Id)
							{
								this.Open.Mail = m;
							}
						}
					}
					this.Changed?.Invoke();
					break;

				case ServerMessage.PayloadOneofCase.MailView:
					var view = msg.MailView;
					if (!string.IsNullOrEmpty(view.Reason) || view.Mail == null)
					{
						this.Say(I18n.T("mailResult." + (string.IsNullOrEmpty(view.Reason) ? "mail_not_found" : view.Reason)), true);
						this.Open = null; // the letter is gone - the reason stays in the notice
						this.wantedId = 0;
					}
					else
					{
						// only the letter that was asked for, or a refresh of the one already open
						if (view.Mail.Id == this.wantedId || (this.Open?.Mail != null && this.Open.Mail.Id == view.Mail.Id))
						{
							this.Open = view;
						}
						for (var i = 0; i < this.Mails.Count; i++)
						{
							if (this.Mails[i].Id == view.Mail.Id)
							{
								// Unread drops only on a change from unread to read, and never
								// goes below zero.
								if (!this.Mails[i].Read && view.Mail.Read)
								{
									this.Unread = System.Math.Max(0, this.Unread - 1);
								}
								this.Mails[i] = view.Mail;
							}
						}
					}
					this.Changed?.Invoke();
					break;

				case ServerMessage.PayloadOneofCase.MailResult:
					var result = msg.MailResult;
					// Any answer ends the busy state, including a failure.
					this.busyUntil = 0;
					if (!string.IsNullOrEmpty(result.Reason))
					{
						var text = I18n.T("mailResult." + result.Reason);
						if (result.Reason == "mail_cannot_afford" && result.Postage > 0)
						{
							text += "  ·  " + I18n.T("ui.mail.postage") + " " + I18n.Number(result.Postage);
						}
						this.Say(text, true);
					}
					else if (result.Kind == MailActionKind.Send)
					{
						this.SentStamp++;
						this.Say(I18n.T("ui.mail.sent", ("postage", I18n.Number(result.Postage))), false);
					}
					else if (result.Kind == MailActionKind.Collect)
					{
						this.Say(result.EntriesLeft > 0
							? I18n.T("ui.mail.collectedSome", ("left", result.EntriesLeft))
							: I18n.T("mail.attachmentTaken"), false);
					}
					else if (result.Kind == MailActionKind.Delete)
					{
						if (this.Open?.Mail != null && this.Open.Mail.Id == result.MailId)
						{
							this.Open = null;
						}
						this.Say(I18n.T("ui.mail.deleted"), false);
					}
					// Successful non-send actions reload the inbox and also send a mailbox query;
					// sends only bump SentStamp.
					if (string.IsNullOrEmpty(result.Reason) && result.Kind != MailActionKind.Send)
					{
						this.Query();
						this.session.Send(new ClientMessage { MailboxQuery = new MailboxQuery() });
					}
					this.Changed?.Invoke();
					break;
			}
		}
	}
}
