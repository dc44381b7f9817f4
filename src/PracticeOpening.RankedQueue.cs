/*
 * Runs ranked matchmaking. QueueRequest sends a join, status or cancel action and reads the reply;
 * once a match code is known, it fetches the room's opening state and starts play. A busy flag
 * keeps requests from overlapping, and the searchLifetime token, which OnDestroy cancels, drops
 * replies that arrive after the screen closes. Each request sets the next poll for two seconds
 * later and sends a cancel that was asked for meanwhile. MenuPointer gives fixed pointer spots for
 * named preview frames.
 */
using System;
using System.Collections;
using System.Threading;
using UnityEngine;

namespace Valrerex
{
    public sealed partial class PracticeOpening : MonoBehaviour
    {
        async void QueueRequest(string action, string payload)
        {
            // A call made while busy is dropped, so a cancel asked for in that window relies on
            // cancelPending and the retry in finally.
            if (queueBusy) return;
            queueBusy = true;
            // The token is read before any await, so OnDestroy's Cancel still reaches this
            // request.
            CancellationToken token = searchLifetime.Token;
            bool cancelFailed = false;
            if (action == "cancel") queueMessage = "Canceling search…";
            try
            {
                if (matchedCode == null)
                {
                    QueueReply reply;
                    try { reply = JsonUtility.FromJson<QueueReply>(await account.RankedRequest(action, payload, token)); }
                    catch (AccountError dead)
                      when (action == "cancel" && dead.Status == 409)
                    {
                      // When cancel gets a 409, the code asks for the status instead; if that
                      // status is matched, the match is kept and the cancel is ignored.
                      reply = JsonUtility.FromJson<QueueReply>(
                          await account.RankedRequest("status", null, token));
                    }
                    token.ThrowIfCancellationRequested();
                    if (reply.status == "matched") { matchedCode = reply.code; cancelPending = false; queueMessage = "Preparing the arena…"; }
                    else if (action == "cancel") { cancelPending = false; section = Section.Decks; return; }
                    else if (reply.status == "idle")
                    {
                        queueFailed = true;
                        queueMessage = "Search ended. Select your deck to try again.";
                        return;
                    }
                    else
                    {
                        if (!clockSynced)
                        {
                            // This backdates the start by the elapsed time the server reports. For
                            // example, realtime 100 minus elapsed 30 gives 70, so the timer shows
                            // 30 seconds. Negative values become 0, and it runs once.
                            searchStarted = Time.realtimeSinceStartup - Mathf.Max(0, reply.elapsedSeconds);
                            clockSynced = true;
                        }
                        queueMessage = "Searching for an opponent";
                        return;
                    }
                }
                // Polls reach this line once matchedCode is set, so a failed room fetch is tried
                // again without joining again.
                RankedRoom room = RankedRoom.Parse(await account.RankedRequest("rooms/" + matchedCode + "/state?phase=opening", null, token), null);
                token.ThrowIfCancellationRequested();
                RankedRoom.Current = room; PracticeDeck = null; Play();
            }
            catch (OperationCanceledException) { }
            catch (AccountError rejected) when (action == "join" && rejected.Status >= 400 && rejected.Status < 500)
            {
                // Only 4xx errors on join stop polling.
                queueFailed = true;
                queueMessage = rejected.Status == 401
                    ? "Sign in again to enter Ranked."
                    : "This deck could not enter Ranked. Return to deck selection and try again.";
            }
            catch (Exception trouble)
            {
                if (RankedClientCheck.Enabled) Debug.LogException(trouble);
                // queueFailed stays unset here, so polling goes on.
                cancelFailed = action == "cancel";
                queueMessage = "Connection interrupted. Checking ranked status…";
            }
            finally
            {
                queueBusy = false;
                pollAt = Time.unscaledTime + 2f;
                if (action == "cancel") cancelPending = cancelFailed;
                if (cancelPending && action != "cancel" && !token.IsCancellationRequested && section == Section.Queue && !queueFailed && matchedCode == null)
                    QueueRequest("cancel", "{}");
            }
        }
        /// <summary>
        /// Under -rankedClientCheck, signs in to the check's fixture and queues with the selected
        /// ranked deck, as a player would; the fixture then matches and the check plays on in
        /// the arena.
        /// </summary>
        IEnumerator JoinRankedCheck()
        {
            account.Login("fixture@example.invalid", "fixture", false);
            while (account.Busy) yield return null;
            ChooseRankedDeck();
            while (account.Busy) yield return null;
            BeginRanked(account.Decks.Selected);
        }
        void OnDestroy()
        {
            friendLifetime?.Cancel(); friendLifetime?.Dispose();
            // Cancel comes before Dispose, so pending awaits see the cancellation.
            searchLifetime?.Cancel(); searchLifetime?.Dispose();
        }
        Vector2 MenuPointer
        {
            get
            {
                if (reviewFrame == "ClaimHover")
                    return new Vector2(pageW - left - 105f, pageH - 298f);
                if (reviewFrame == "ChallengesHover")
                    return new Vector2(pageW - left - 105f, pageH - 144f);
                if (reviewFrame == "RowHover")
                    return new Vector2(left + 180f, pageH / 2f + 50f);
                if (reviewFrame == "PlayHover")
                    return new Vector2(left + 180f, pageH / 2f - 90f);
                if (reviewFrame == "SettingsHover")
                    return new Vector2(pageW - left - 368f, foot + 34f);
                if (reviewFrame == "BellHover")
                    return new Vector2(pageW - left - 281f, foot + 34f);
                return reviewPointer ?? Event.current.mousePosition;
            }
        }
    }
}
