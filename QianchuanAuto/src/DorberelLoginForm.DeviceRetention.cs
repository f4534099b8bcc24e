/*
 * Completes phone-code login and then, when the membership says too many computers are bound, runs
 * a device-retention step through the web page before the runtime session is set up.
 * FinishCloudLogin verifies the code and finishes any pending new-device registration. If
 * retention is needed it hands off to OpenDeviceRetentionAsync, which loads the bound computers
 * and sends them to the page. CommitDeviceRetentionAsync submits the user's keep list, and
 * FinishDeviceRetentionAsync re-reads membership and either closes the form or completes
 * authentication. The steps share the retentionState, retentionPendingIds, retentionRequestId,
 * retentionOnly, locallyAuthenticatedAccount and commandInProgress fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto {
    internal sealed partial class DorberelLoginForm : Form {
        // 校验手机验证码，成功后把会员状态和电脑绑定结果合成软件运行授权。
        async Task FinishCloudLogin(Dictionary<String, Object?> message) {
            // These are captured before any await so the check after LoginAsync can tell whether
            // the pending login was replaced or cancelled while the request ran.
            string phone = pendingCloudLoginPhone;
            DorberelNewDeviceLogin? attachedNewDevice = pendingNewDeviceLogin;
            string verificationCode = ReadText(message, "verificationCode");
            if (string.IsNullOrWhiteSpace(phone)
                || !DorberelPhoneIdentity.Matches(phone, ExpectedCloudLoginAccount())) {
                SendCloudLoginResult(false, false, "本机账号验证状态已失效，请重新输入账号和密码");
                return;
            }
            commandInProgress = true;
            SendBusy(true, "正在验证登录手机号…");
            try {
                DorberelCloudLoginResult cloudLogin = await cloudAuthClient.LoginAsync(phone, verificationCode);
                // If the form closed or the pending phone or device object changed during the
                // await, the result belongs to an old attempt and is dropped without any reply.
                if (IsDisposed || phone != pendingCloudLoginPhone
                    || !ReferenceEquals(attachedNewDevice, pendingNewDeviceLogin)) return;
                if (cloudLogin == null || !cloudLogin.Success) {
                    SendCloudLoginResult(false, false,
                        cloudLogin == null ? "手机号验证失败，请稍后重试" : cloudLogin.Message);
                    return;
                }
                // The server must confirm the same phone that was entered, so a code for one
                // number cannot log in another.
                if (!DorberelPhoneIdentity.Matches(phone, cloudLogin.AuthenticatedPhone)) {
                    SendCloudLoginResult(false, false, "服务器返回的账号与验证手机号不一致，请重新获取验证码");
                    return;
                }
                // A registration failure also cancels the cloud login, so the user has to start
                // again from account and password.
                if (attachedNewDevice != null) {
                    DorberelAccountOperationResult registration = attachedNewDevice.Complete(accountStore, cloudLogin);
                    if (!registration.Success) {
                        SendCloudLoginResult(false, true, registration.Message);
                        CancelCloudLogin();
                        return;
                    }
                    // The account is only assigned here; without a new-device registration,
                    // locallyAuthenticatedAccount keeps the value it already had, and every later
                    // step uses it.
                    locallyAuthenticatedAccount = phone;
                    pendingNewDeviceLogin = null;
                }
                // The pending phone is cleared before the membership call, so a repeated code
                // submission now fails the check at the top of the method.
                pendingCloudLoginPhone = "";
                LicenseActivationResult membership = await licenseActivationClient.GetMembershipAsync();
                // A null membership skips retention and is handled by TryEstablishRuntimeSession.
                // Returning here still runs the finally block.
                if (membership != null && membership.NeedsDeviceRetention) {
                    await OpenDeviceRetentionAsync();
                    return;
                }
                if (!TryEstablishRuntimeSession(locallyAuthenticatedAccount, membership, out String membershipError)) {
                    SendCloudLoginResult(false, true, membershipError);
                    return;
                }
                SendCloudLoginResult(true, true, membership!.MembershipActive
                    ? BrandRuntime.Text("手机号验证成功，正在进入创爆…")
                    : BrandRuntime.Text("手机号验证成功，正在进入创爆免费版…"));
                if (IsDisposed) return;
                CompleteAuthentication();
            } catch (Exception ex) {
                SendCloudLoginResult(false, false, "手机号验证失败：" + ex.Message);
            } finally {
                // If an application transition is under way, the busy state and command flag are
                // left set.
                if (!applicationTransitionInProgress) {
                    commandInProgress = false;
                    if (!IsDisposed) SendBusy(false, "");
                }
            }
        }

        async Task OpenDeviceRetentionAsync() {
            // With no account identity, nothing is sent and no flag changes.
            if (!string.IsNullOrWhiteSpace(DorberelPhoneIdentity.ToAccountIdentity(locallyAuthenticatedAccount))) {
                retentionOpen = true;
                commandInProgress = true;
                SendResult("deviceRetentionLoading", false, "正在读取已绑定的电脑…");
                try {
                    if (retentionPendingIds != null) {
                        // Never auto-run a second remove/keep transaction after a
                        // retryable failure.
                        SendResult("deviceRetentionError", false,
                            "上次确认结果还未收到，请点“确认保留”重试。", true);
                    } else {
                        // The loaded state is kept because CommitDeviceRetentionAsync validates
                        // the selection against it and sends it with the commit.
                        retentionState = await licenseActivationClient.GetDeviceRetentionAsync(locallyAuthenticatedAccount);
                        if (retentionState.Error.Length > 0) {
                            SendResult("deviceRetentionError", false, retentionState.Error);
                        } else if (!retentionState.Required) {
                            // When no retention is required, the flow goes straight on to
                            // membership and the session.
                            await FinishDeviceRetentionAsync();
                        } else {
                            SendToWeb(new Dictionary<string, object?> {
                                ["type"] = "deviceRetentionRequired",
                                ["limit"] = retentionState.Limit,
                                ["planName"] = retentionState.PlanName,
                                ["devices"] = retentionState.Devices.Select(d => new Dictionary<string, object?> {
                                    ["id"] = d.Id,
                                    ["name"] = d.Name,
                                    ["lastSeenAt"] = d.LastSeenAt,
                                    ["current"] = d.Current
                                }).ToArray()
                            });
                        }
                    }
                } catch {
                    // This message tells the user that a retry reloads the list and does not need
                    // a new code.
                    SendResult("deviceRetentionError", false,
                        "电脑列表暂时无法读取，请重试。无需重新收验证码。");
                } finally { commandInProgress = false; }
            }
        }

        async Task CommitDeviceRetentionAsync(Dictionary<String, Object?> message) {
            if (retentionOpen && retentionState != null && retentionState.Required) {
                commandInProgress = true;
                try {
                    // On a retry the keepDeviceIds in the message are ignored, and the saved list
                    // and request id are sent again.
                    Boolean retrying = retentionPendingIds != null;
                    if (retentionPendingIds == null) {
                        Object? rawIds;
                        // A missing or non-array keepDeviceIds becomes an empty list, and
                        // non-string entries become empty strings. ValidSelection then judges the
                        // result.
                        String[] keepIds = message.TryGetValue("keepDeviceIds", out rawIds)
                            && rawIds is Object?[] ids
                            ? ids.Select(v => v as String ?? "").ToArray()
                            : new String[0];
                        if (!retentionState.ValidSelection(keepIds)) {
                            SendResult("deviceRetentionError", false,
                                "请选择要保留的电脑，数量不能超过套餐额度。");
                            return;
                        }
                        // Single throws unless exactly one device is marked current. The catch
                        // below then reports the error with no retry flag, because nothing is
                        // pending yet.
                        DeviceRetentionComputer currentDevice = retentionState.Devices
                            .Single(d => d.Current);
                        // Leaving the current computer off the list needs an explicit
                        // confirmation, because it unbinds the machine the user is on.
                        if (!keepIds.Contains(currentDevice.Id)
                            && !ReadBoolean(message, "confirmRemoveCurrent")) {
                            SendResult("deviceRetentionError", false,
                                "这台电脑不在保留名单里。请勾选确认退出这台电脑，或把它选上。");
                            return;
                        }
                        // The list and a new request id are saved before the network call, so a
                        // failed or lost reply is retried with the identical transaction.
                        retentionPendingIds = keepIds;
                        retentionRequestId = Guid.NewGuid().ToString("N");
                    }
                    DeviceRetentionCommit state = await licenseActivationClient
                        .CommitDeviceRetentionAsync(locallyAuthenticatedAccount, retentionState,
                            retentionPendingIds!, retentionRequestId!, retrying);
                    if (!state.Success) {
                        // On a conflict the pending list is discarded and the device list is
                        // reloaded. If the reload finds retention no longer required, it may
                        // finish the flow before the message is sent.
                        if (state.ErrorCode == "DEVICE_RETENTION_CONFLICT") {
                            retentionPendingIds = null;
                            await OpenDeviceRetentionAsync();
                            SendResult("deviceRetentionError", false,
                                "套餐或电脑列表有变化，请按新列表重新选择。");
                        } else {
                            // Other failures keep the pending list, and the last argument marks
                            // the error as retryable.
                            SendResult("deviceRetentionError", false, state.Message, true);
                        }
                        return;
                    }
                    retentionPendingIds = null;
                    // When the current computer was removed, runtime authorization is cleared and
                    // retentionState is nulled, so no further commit is accepted.
                    if (!state.CurrentRetained) {
                        DorberelRuntimeAuthorization.Clear();
                        SendResult("deviceRetentionRemoved", true,
                            "已保留您选择的电脑。这台电脑已解绑，请关闭软件。");
                        retentionState = null;
                        retentionOnly = true;
                        return;
                    }
                    await FinishDeviceRetentionAsync();
                } catch {
                    SendResult("deviceRetentionError", false,
                        "确认结果暂时没收到，请重试。将继续确认同一份保留名单。",
                        retentionPendingIds != null);
                } finally { commandInProgress = false; }
            }
        }

        async Task FinishDeviceRetentionAsync() {
            // Clearing the state first means a late commit message fails the guard in
            // CommitDeviceRetentionAsync.
            retentionState = null;
            LicenseActivationResult membership = await licenseActivationClient.GetMembershipAsync();
            if (TryEstablishRuntimeSession(locallyAuthenticatedAccount, membership, out String membershipError)) {
                // When retentionOnly is set, the form closes with OK. Otherwise the normal
                // authentication completion runs.
                if (retentionOnly) {
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else {
                    CompleteAuthentication();
                }
            } else {
                // The membership error is appended so the user sees why the session could not be
                // set up.
                SendResult("deviceRetentionRefreshNeeded", false,
                    "请点“重新读取”确认最新状态。" + membershipError);
            }
        }
    }
}
