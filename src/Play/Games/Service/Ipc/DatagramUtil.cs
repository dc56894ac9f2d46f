/*
 * Maps each typed message exchanged over IPC to its slot in a Datagram envelope, so generic code
 * can read or write a payload through one accessor object instead of touching a Datagram property
 * by name. RequestAccessor and ResponseAccessor are abstract bases that implement IRequestAccessor
 * and IResponseAccessor with Datagram as the envelope type. Each sealed subclass binds exactly one
 * message type to one Datagram property through a Get and Set pair. Request accessors also name
 * the RequestBodyOneofCase their property fills, and Type exposes that case as an integer. No
 * accessor has fields, so one instance can be reused for any number of datagrams.
 */
using System;

using Google.Hpe.Service.V1;
using Google.Hpe.Shared.V1;
using Google.Play.Games.Ipc;

namespace Google.Play.Games.Service.Ipc
{
  /**
   * Utility class for converting between typed datagram content and <see cref="Datagram"/>s
   */
  public static class DatagramUtil
  {
    /// <summary>
    /// Base for every accessor of a member of the Datagram request-body oneof; a subclass supplies
    /// OneofCase, Get and Set, and inherits Type, which is derived from OneofCase and so always
    /// agrees with it.
    /// </summary>
    public abstract class RequestAccessor<TRequest>: IRequestAccessor<TRequest, Datagram>
    {
      /// <summary>
      /// Protected so the abstract base is built only through a subclass; the sealed subclasses
      /// declare no constructor and so get an implicit public parameterless one, letting callers
      /// write new LaunchGameRequestAccessor().
      /// </summary>
      protected RequestAccessor() { }
      /// <summary>
      /// Convert.ToInt32 boxes the enum and returns its underlying value; in protobuf-generated C#
      /// each oneof case value equals the member's field number and None is 0, so a case with field
      /// number 12 gives Type 12. It is recomputed on each read, and none of the subclasses here
      /// returns None.
      /// </summary>
      public int Type => Convert.ToInt32(OneofCase);
      /// <summary>
      /// Must name the same oneof member that Get and Set touch; Type is computed from this value
      /// alone, so a mismatch would report one kind of request while reading and writing another,
      /// and nothing here checks that they agree.
      /// </summary>
      public abstract Datagram.RequestBodyOneofCase OneofCase { get; }
      /// <summary>
      /// Reads the member from an existing datagram; under protobuf's generated oneof code the
      /// getter yields null when the datagram currently holds a different case, so callers should
      /// check OneofCase or null before using the result.
      /// </summary>
      public abstract TRequest Get(Datagram datagram);
      /// <summary>
      /// Assigning a oneof member sets the datagram's case to that member and drops any body set
      /// before, so a datagram carries at most one request body; passing null sets the case back to
      /// None and clears the body.
      /// </summary>
      public abstract void Set(Datagram datagram, TRequest request);
    }

    /// <summary>
    /// Counterpart base for response payloads; unlike RequestAccessor it has no OneofCase and
    /// therefore no Type, so a subclass only reads and writes one Datagram property.
    /// </summary>
    public abstract class ResponseAccessor<TResponse>: IResponseAccessor<TResponse, Datagram>
    {
      /// <summary>
      /// Protected for the same reason as in RequestAccessor: only the sealed response accessors
      /// below can construct it, each through its implicit public constructor.
      /// </summary>
      protected ResponseAccessor() { }
      /// <summary>
      /// Returns whatever the datagram's property for this response yields; the shown code adds no
      /// null handling of its own.
      /// </summary>
      public abstract TResponse Get(Datagram datagram);
      /// <summary>
      /// Writes the response into the datagram's property; callers pass a datagram they are
      /// building, since the method returns nothing and reports no failure.
      /// </summary>
      public abstract void Set(Datagram datagram, TResponse response);
    }

    /// <summary>
    /// Binds LaunchGameRequest to the case of the same name; Get on a datagram filled by Set
    /// returns that message, and Get on a datagram of any other kind returns null.
    /// </summary>
    public sealed class LaunchGameRequestAccessor: RequestAccessor<LaunchGameRequest>
    {
      /// <summary>
      /// The case, the Get property and the Set property all use the same member name; keep the
      /// three in step when copying this pattern for a new message.
      /// </summary>
      public override Datagram.RequestBodyOneofCase OneofCase => 
          Datagram.RequestBodyOneofCase.LaunchGameRequest;
      public override LaunchGameRequest Get(Datagram datagram) => datagram.LaunchGameRequest;
      public override void Set(Datagram datagram, LaunchGameRequest request)
        => datagram.LaunchGameRequest = request;
    }

    /// <summary>
    /// Separate from LaunchGameRequestAccessor: the two messages occupy different oneof members, so
    /// a datagram holding one yields null from the other accessor's Get.
    /// </summary>
    public sealed class LaunchGamePcsRequestAccessor: RequestAccessor<LaunchGamePcsRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => 
          Datagram.RequestBodyOneofCase.LaunchGamePcsRequest;
      public override LaunchGamePcsRequest Get(Datagram datagram) => datagram.LaunchGamePcsRequest;
      public override void Set(Datagram datagram, LaunchGamePcsRequest request)
        => datagram.LaunchGamePcsRequest = request;
    }

    /// <summary>
    /// Reads and writes the PreparePurchaseRequest member; since the class has no fields, one
    /// shared instance serves every datagram.
    /// </summary>
    public sealed class PreparePurchaseRequestAccessor: RequestAccessor<PreparePurchaseRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => 
          Datagram.RequestBodyOneofCase.PreparePurchaseRequest;
      public override PreparePurchaseRequest Get(Datagram datagram) => datagram.PreparePurchaseRequest;
      public override void Set(Datagram datagram, PreparePurchaseRequest request)
        => datagram.PreparePurchaseRequest = request;
    }

    /// <summary>
    /// Calling Set on a datagram that already holds another request body swaps that body out,
    /// because a oneof keeps only the last member assigned.
    /// </summary>
    public sealed class LaunchPurchaseRequestAccessor: RequestAccessor<LaunchPurchaseRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => 
          Datagram.RequestBodyOneofCase.LaunchPurchaseRequest;
      public override LaunchPurchaseRequest Get(Datagram datagram) => datagram.LaunchPurchaseRequest;
      public override void Set(Datagram datagram, LaunchPurchaseRequest request)
        => datagram.LaunchPurchaseRequest = request;
    }

    /// <summary>
    /// Targets the ExitGameRequest member only; UserExitGameRequestAccessor and
    /// UserExitGameFromVmRequestAccessor further down each use their own member, so the three never
    /// read each other's payloads.
    /// </summary>
    public sealed class ExitGameRequestAccessor: RequestAccessor<ExitGameRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => 
          Datagram.RequestBodyOneofCase.ExitGameRequest;
      public override ExitGameRequest Get(Datagram datagram) => datagram.ExitGameRequest;
      public override void Set(Datagram datagram, ExitGameRequest request)
        => datagram.ExitGameRequest = request;
    }

    /// <summary>
    /// Pairs InstallGameRequest with its case; its Type is the field number of that case, which
    /// differs from every other accessor's Type because each binds a distinct case.
    /// </summary>
    public sealed class InstallGameRequestAccessor: RequestAccessor<InstallGameRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => 
          Datagram.RequestBodyOneofCase.InstallGameRequest;
      public override InstallGameRequest Get(Datagram datagram) => datagram.InstallGameRequest;
      public override void Set(Datagram datagram, InstallGameRequest request)
        => datagram.InstallGameRequest = request;
    }

    /// <summary>
    /// Handles CancelInstallRequest as its own oneof member, so a datagram can carry an install
    /// request or a cancel request but never both at once.
    /// </summary>
    public sealed class CancelInstallRequestAccessor: RequestAccessor<CancelInstallRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => 
          Datagram.RequestBodyOneofCase.CancelInstallRequest;
      public override CancelInstallRequest Get(Datagram datagram) => datagram.CancelInstallRequest;
      public override void Set(Datagram datagram, CancelInstallRequest request)
        => datagram.CancelInstallRequest = request;
    }

    /// <summary>
    /// Same shape as InstallGameRequestAccessor, bound to UpdateGameRequest; Get returns null
    /// unless the datagram's case is UpdateGameRequest.
    /// </summary>
    public sealed class UpdateGameRequestAccessor: RequestAccessor<UpdateGameRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => 
          Datagram.RequestBodyOneofCase.UpdateGameRequest;
      public override UpdateGameRequest Get(Datagram datagram) => datagram.UpdateGameRequest;
      public override void Set(Datagram datagram, UpdateGameRequest request)
        => datagram.UpdateGameRequest = request;
    }

    /// <summary>
    /// Binds UpdateSystemTimeRequest; the accessor only moves the message in and out of the
    /// envelope and does not inspect any field of it.
    /// </summary>
    public sealed class UpdateSystemTimeRequestAccessor: RequestAccessor<UpdateSystemTimeRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.UpdateSystemTimeRequest;
      public override UpdateSystemTimeRequest Get(Datagram datagram) => datagram.UpdateSystemTimeRequest;
      public override void Set(Datagram datagram, UpdateSystemTimeRequest request)
        => datagram.UpdateSystemTimeRequest = request;
    }

    /// <summary>
    /// Reads and writes SetLocaleRequest; Set(datagram, null) clears whatever request body the
    /// datagram held and leaves its case at None.
    /// </summary>
    public sealed class SetLocaleRequestAccessor: RequestAccessor<SetLocaleRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.SetLocaleRequest;
      public override SetLocaleRequest Get(Datagram datagram) => datagram.SetLocaleRequest;
      public override void Set(Datagram datagram, SetLocaleRequest request)
        => datagram.SetLocaleRequest = request;
    }

    /// <summary>
    /// Binds SetKeyboardLayoutRequest to its case; like all request accessors, its Type is fixed
    /// for the life of the process since OneofCase returns a constant.
    /// </summary>
    public sealed class SetKeyboardLayoutRequestAccessor: RequestAccessor<SetKeyboardLayoutRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.SetKeyboardLayoutRequest;
      public override SetKeyboardLayoutRequest Get(Datagram datagram) => datagram.SetKeyboardLayoutRequest;
      public override void Set(Datagram datagram, SetKeyboardLayoutRequest request)
        => datagram.SetKeyboardLayoutRequest = request;
    }

    /// <summary>
    /// Binds SyncLocalStateRequest; the Type it reports equals Convert.ToInt32 of this case, so two
    /// datagrams of this kind share the same Type.
    /// </summary>
    public sealed class SyncLocalStateRequestAccessor: RequestAccessor<SyncLocalStateRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.SyncLocalStateRequest;
      public override SyncLocalStateRequest Get(Datagram datagram) => datagram.SyncLocalStateRequest;
      public override void Set(Datagram datagram, SyncLocalStateRequest request)
        => datagram.SyncLocalStateRequest = request;
    }

    /// <summary>
    /// Reads and writes UpdateLibraryStateRequest in the request-body oneof; setting it replaces
    /// any earlier body in that datagram.
    /// </summary>
    public sealed class UpdateLibraryStateRequestAccessor: RequestAccessor<UpdateLibraryStateRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.UpdateLibraryStateRequest;
      public override UpdateLibraryStateRequest Get(Datagram datagram) => datagram.UpdateLibraryStateRequest;
      public override void Set(Datagram datagram, UpdateLibraryStateRequest request)
        => datagram.UpdateLibraryStateRequest = request;
    }
    /// <summary>
    /// Uses the SyncSessionInvariantsRequest member, which is distinct from the
    /// SessionInvariantsRequest member bound by SessionInvariantsRequestAccessor further down.
    /// </summary>
    public sealed class SyncSessionInvariantsRequestAccessor: RequestAccessor<SyncSessionInvariantsRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.SyncSessionInvariantsRequest;
      public override SyncSessionInvariantsRequest Get(Datagram datagram) => datagram.SyncSessionInvariantsRequest;
      public override void Set(Datagram datagram, SyncSessionInvariantsRequest request)
        => datagram.SyncSessionInvariantsRequest = request;
    }

    /// <summary>
    /// Binds AddAccountRequest; paired with RemoveAccountRequestAccessor below, each on its own
    /// member so only one can be present in a datagram.
    /// </summary>
    public sealed class AddAccountRequestAccessor: RequestAccessor<AddAccountRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.AddAccountRequest;
      public override AddAccountRequest Get(Datagram datagram) => datagram.AddAccountRequest;
      public override void Set(Datagram datagram, AddAccountRequest request)
        => datagram.AddAccountRequest = request;
    }

    /// <summary>
    /// Reads and writes RemoveAccountRequest; Get returns null when the datagram holds
    /// AddAccountRequest or any other body.
    /// </summary>
    public sealed class RemoveAccountRequestAccessor: RequestAccessor<RemoveAccountRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.RemoveAccountRequest;
      public override RemoveAccountRequest Get(Datagram datagram) => datagram.RemoveAccountRequest;
      public override void Set(Datagram datagram, RemoveAccountRequest request)
        => datagram.RemoveAccountRequest = request;
    }

    /// <summary>
    /// Binds SwitchInstanceRequest to its case; the accessor adds no checks, so any message
    /// instance, including a default one, is stored as given.
    /// </summary>
    public sealed class SwitchInstanceRequestAccessor: RequestAccessor<SwitchInstanceRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.SwitchInstanceRequest;
      public override SwitchInstanceRequest Get(Datagram datagram) => datagram.SwitchInstanceRequest;
      public override void Set(Datagram datagram, SwitchInstanceRequest request)
        => datagram.SwitchInstanceRequest = request;
    }

    /// <summary>
    /// Though its name lacks the Request suffix, UserStateUpdate is still a member of the
    /// request-body oneof, so this accessor derives from RequestAccessor and has a Type.
    /// </summary>
    public sealed class UserStateUpdateAccessor: RequestAccessor<UserStateUpdate>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.UserStateUpdate;
      public override UserStateUpdate Get(Datagram datagram) => datagram.UserStateUpdate;
      public override void Set(Datagram datagram, UserStateUpdate request)
        => datagram.UserStateUpdate = request;
    }

    /// <summary>
    /// Binds RefreshAccessTokenRequest; the accessor never reads the message's contents, only the
    /// slot in the envelope.
    /// </summary>
    public sealed class RefreshAccessTokenRequestAccessor: RequestAccessor<RefreshAccessTokenRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.RefreshAccessTokenRequest;
      public override RefreshAccessTokenRequest Get(Datagram datagram) => datagram.RefreshAccessTokenRequest;
      public override void Set(Datagram datagram, RefreshAccessTokenRequest request)
        => datagram.RefreshAccessTokenRequest = request;
    }

    /// <summary>
    /// Reads and writes UninstallGameRequest, a member separate from InstallGameRequest and
    /// CancelInstallRequest.
    /// </summary>
    public sealed class UninstallGameRequestAccessor: RequestAccessor<UninstallGameRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.UninstallGameRequest;
      public override UninstallGameRequest Get(Datagram datagram) => datagram.UninstallGameRequest;
      public override void Set(Datagram datagram, UninstallGameRequest request)
        => datagram.UninstallGameRequest = request;
    }

    /// <summary>
    /// Binds FstLoginRequest to the case of the same name.
    /// </summary>
    public sealed class FstLoginRequestAccessor: RequestAccessor<FstLoginRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.FstLoginRequest;
      public override FstLoginRequest Get(Datagram datagram) => datagram.FstLoginRequest;

      /// <summary>
      /// Assigning replaces any other request body already in the datagram, as with every Set in
      /// this class family.
      /// </summary>
      public override void Set(Datagram datagram, FstLoginRequest request)
        => datagram.FstLoginRequest = request;
    }

    /// <summary>
    /// A state message rather than a request, yet carried in the request-body oneof; its type, case
    /// and property share the name UserSettingsState.
    /// </summary>
    public sealed class UserSettingsStateAccessor: RequestAccessor<UserSettingsState>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.UserSettingsState;
      public override UserSettingsState Get(Datagram datagram) => datagram.UserSettingsState;
      public override void Set(Datagram datagram, UserSettingsState request)
        => datagram.UserSettingsState = request;
    }

    /// <summary>
    /// Binds ChangeUserSettingsRequest, separate from the UserSettingsState member above, so a
    /// datagram holds either the state or the change request.
    /// </summary>
    public sealed class ChangeUserSettingsRequestAccessor: RequestAccessor<ChangeUserSettingsRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.ChangeUserSettingsRequest;
      public override ChangeUserSettingsRequest Get(Datagram datagram) => datagram.ChangeUserSettingsRequest;
      public override void Set(Datagram datagram, ChangeUserSettingsRequest request)
        => datagram.ChangeUserSettingsRequest = request;
    }

    /// <summary>
    /// Binds KiwiVmAudioStates; note the plural in the type, case and property names, which all
    /// match one another.
    /// </summary>
    public sealed class KiwiVmAudioStatesAccessor: RequestAccessor<KiwiVmAudioStates>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => 
          Datagram.RequestBodyOneofCase.KiwiVmAudioStates;
      public override KiwiVmAudioStates Get(Datagram datagram) => datagram.KiwiVmAudioStates;
      public override void Set(Datagram datagram, KiwiVmAudioStates request)
        => datagram.KiwiVmAudioStates = request;
    }

    /// <summary>
    /// Binds KiwiVmDisplayState to its own member of the oneof, separate from KiwiVmState and
    /// KiwiVmProcessState below.
    /// </summary>
    public sealed class KiwiVmDisplayStateAccessor: RequestAccessor<KiwiVmDisplayState>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => 
          Datagram.RequestBodyOneofCase.KiwiVmDisplayState;
      public override KiwiVmDisplayState Get(Datagram datagram) => datagram.KiwiVmDisplayState;
      public override void Set(Datagram datagram, KiwiVmDisplayState request)
        => datagram.KiwiVmDisplayState = request;
    }

    /// <summary>
    /// Reads and writes KiwiVmState; Get returns null when the datagram's case is
    /// KiwiVmDisplayState, KiwiVmProcessState or any other member.
    /// </summary>
    public sealed class KiwiVmStateAccessor: RequestAccessor<KiwiVmState>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => 
          Datagram.RequestBodyOneofCase.KiwiVmState;
      public override KiwiVmState Get(Datagram datagram) => datagram.KiwiVmState;
      public override void Set(Datagram datagram, KiwiVmState request)
        => datagram.KiwiVmState = request;
    }

    /// <summary>
    /// Binds KiwiVmProcessState; the four KiwiVm state accessors here each occupy a different
    /// member and so never share a datagram.
    /// </summary>
    public sealed class KiwiVmProcessStateAccessor: RequestAccessor<KiwiVmProcessState>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.KiwiVmProcessState;
      public override KiwiVmProcessState Get(Datagram datagram) => datagram.KiwiVmProcessState;
      public override void Set(Datagram datagram, KiwiVmProcessState request)
        => datagram.KiwiVmProcessState = request;
    }

    /// <summary>
    /// The message type is PlayClientServiceState but the case and Datagram property are both named
    /// PcsState, so searching by type name alone will not find the property this accessor uses.
    /// </summary>
    public sealed class PcsStateAccessor: RequestAccessor<PlayClientServiceState>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => 
          Datagram.RequestBodyOneofCase.PcsState;
      public override PlayClientServiceState Get(Datagram datagram) => datagram.PcsState;
      public override void Set(Datagram datagram, PlayClientServiceState request)
        => datagram.PcsState = request;
    }

    /// <summary>
    /// The message type is AndroidUserState while the case and property are named UserState; this
    /// member differs from the UserStateUpdate member bound earlier.
    /// </summary>
    public sealed class AndroidUserStateAccessor: RequestAccessor<AndroidUserState>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.UserState;
      public override AndroidUserState Get(Datagram datagram) => datagram.UserState;
      public override void Set(Datagram datagram, AndroidUserState request)
        => datagram.UserState = request;
    }

    /// <summary>
    /// Binds CompleteOnboardingRequest to its case; Set on a fresh Datagram leaves it carrying only
    /// this body.
    /// </summary>
    public sealed class CompleteOnboardingRequestAccessor: RequestAccessor<CompleteOnboardingRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.CompleteOnboardingRequest;
      public override CompleteOnboardingRequest Get(Datagram datagram) => datagram.CompleteOnboardingRequest;
      public override void Set(Datagram datagram, CompleteOnboardingRequest request)
        => datagram.CompleteOnboardingRequest = request;
    }

    /// <summary>
    /// Reads and writes UserExitGameRequest, separate from ExitGameRequest and from
    /// UserExitGameFromVmRequest.
    /// </summary>
    public sealed class UserExitGameRequestAccessor: RequestAccessor<UserExitGameRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.UserExitGameRequest;

      /// <summary>
      /// Yields null unless the datagram's current case is UserExitGameRequest.
      /// </summary>
      public override UserExitGameRequest Get(Datagram datagram) => datagram.UserExitGameRequest;
      public override void Set(Datagram datagram, UserExitGameRequest request)
        => datagram.UserExitGameRequest = request;
    }

    /// <summary>
    /// Binds UserExitGameFromVmRequest, a third exit-related member with its own case and Type.
    /// </summary>
    public sealed class UserExitGameFromVmRequestAccessor: RequestAccessor<UserExitGameFromVmRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.UserExitGameFromVmRequest;

      /// <summary>
      /// Returns the stored message or null, following the generated oneof getter.
      /// </summary>
      public override UserExitGameFromVmRequest Get(Datagram datagram) => datagram.UserExitGameFromVmRequest;
      public override void Set(Datagram datagram, UserExitGameFromVmRequest request)
        => datagram.UserExitGameFromVmRequest = request;
    }

    /// <summary>
    /// Binds RestartClientRequest; the accessor does nothing beyond moving the message in and out
    /// of the datagram.
    /// </summary>
    public sealed class RestartClientRequestAccessor: RequestAccessor<RestartClientRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.RestartClientRequest;

      /// <summary>
      /// Yields null unless the datagram's current case is RestartClientRequest.
      /// </summary>
      public override RestartClientRequest Get(Datagram datagram) => datagram.RestartClientRequest;
      public override void Set(Datagram datagram, RestartClientRequest request)
        => datagram.RestartClientRequest = request;
    }

    /// <summary>
    /// Binds ClientNavigateRequest; GuestNavigateRequestAccessor below uses a different member, so
    /// the two cannot be read from one datagram.
    /// </summary>
    public sealed class ClientNavigateRequestAccessor: RequestAccessor<ClientNavigateRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => 
          Datagram.RequestBodyOneofCase.ClientNavigateRequest;
      public override ClientNavigateRequest Get(Datagram datagram) => datagram.ClientNavigateRequest;
      public override void Set(Datagram datagram, ClientNavigateRequest request)
        => datagram.ClientNavigateRequest = request;
    }

    /// <summary>
    /// Reads and writes ShowWindowRequest; HideWindowRequestAccessor further down binds the
    /// opposite member.
    /// </summary>
    public sealed class ShowWindowRequestAccessor: RequestAccessor<ShowWindowRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.ShowWindowRequest;
      public override ShowWindowRequest Get(Datagram datagram) => datagram.ShowWindowRequest;
      public override void Set(Datagram datagram, ShowWindowRequest request)
        => datagram.ShowWindowRequest = request;
    }

    /// <summary>
    /// Binds MapHwndToDisplayIdRequest; the whole accessor is written with single-line members but
    /// behaves like the others.
    /// </summary>
    public sealed class MapHwndToDisplayIdRequestAccessor : RequestAccessor<MapHwndToDisplayIdRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.MapHwndToDisplayIdRequest;
      public override MapHwndToDisplayIdRequest Get(Datagram datagram) => datagram.MapHwndToDisplayIdRequest;
      public override void Set(Datagram datagram, MapHwndToDisplayIdRequest request) => datagram.MapHwndToDisplayIdRequest = request;
    }

    /// <summary>
    /// Binds AddGuestDisplayRequest to its case; the matching response accessor follows below.
    /// </summary>
    public sealed class AddGuestDisplayRequestAccessor: RequestAccessor<AddGuestDisplayRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.AddGuestDisplayRequest;
      public override AddGuestDisplayRequest Get(Datagram datagram) => datagram.AddGuestDisplayRequest;
      public override void Set(Datagram datagram, AddGuestDisplayRequest request)
        => datagram.AddGuestDisplayRequest = request;
    }

    /// <summary>
    /// A ResponseAccessor, so it has no OneofCase or Type; it only reads and writes the datagram's
    /// RemoveGuestDisplayResponse property.
    /// </summary>
    public sealed class RemoveGuestDisplayResponseAccessor: ResponseAccessor<RemoveGuestDisplayResponse>
    {
      public override RemoveGuestDisplayResponse Get(Datagram datagram) => datagram.RemoveGuestDisplayResponse;
      public override void Set(Datagram datagram, RemoveGuestDisplayResponse response)
        => datagram.RemoveGuestDisplayResponse = response;
    }

    /// <summary>
    /// Though named as a response, it derives from RequestAccessor and uses the
    /// AddGuestDisplayResponse case of the request-body oneof, so it exposes a Type like the
    /// request accessors.
    /// </summary>
    public sealed class AddGuestDisplayResponseAccessor: RequestAccessor<AddGuestDisplayResponse>
    {
      /// <summary>
      /// Type for this accessor is the integer of the AddGuestDisplayResponse case, distinct from
      /// the AddGuestDisplayRequest case above.
      /// </summary>
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.AddGuestDisplayResponse;
      public override AddGuestDisplayResponse Get(Datagram datagram) => datagram.AddGuestDisplayResponse;
      public override void Set(Datagram datagram, AddGuestDisplayResponse response)
        => datagram.AddGuestDisplayResponse = response;
    }

    /// <summary>
    /// Binds RemoveGuestDisplayRequest to its case in the request-body oneof.
    /// </summary>
    public sealed class RemoveGuestDisplayRequestAccessor: RequestAccessor<RemoveGuestDisplayRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.RemoveGuestDisplayRequest;
      public override RemoveGuestDisplayRequest Get(Datagram datagram) => datagram.RemoveGuestDisplayRequest;
      public override void Set(Datagram datagram, RemoveGuestDisplayRequest request)
        => datagram.RemoveGuestDisplayRequest = request;
    }

    /// <summary>
    /// Binds HideWindowRequest; setting it on a datagram that held ShowWindowRequest replaces that
    /// body.
    /// </summary>
    public sealed class HideWindowRequestAccessor : RequestAccessor<HideWindowRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.HideWindowRequest;
      public override HideWindowRequest Get(Datagram datagram) => datagram.HideWindowRequest;
      public override void Set(Datagram datagram, HideWindowRequest request)
        => datagram.HideWindowRequest = request;
    }

    /// <summary>
    /// Reads and writes SetWindowModeRequest; the accessor performs no validation of the mode it
    /// carries.
    /// </summary>
    public sealed class SetWindowModeRequestAccessor : RequestAccessor<SetWindowModeRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.SetWindowModeRequest;
      public override SetWindowModeRequest Get(Datagram datagram) => datagram.SetWindowModeRequest;
      public override void Set(Datagram datagram, SetWindowModeRequest request)
        => datagram.SetWindowModeRequest = request;
    }

    /// <summary>
    /// The class name says EmulatorShutdown while the type, case and property are all
    /// ShutdownRequest.
    /// </summary>
    public sealed class EmulatorShutdownRequestAccessor: RequestAccessor<ShutdownRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.ShutdownRequest;
      public override ShutdownRequest Get(Datagram datagram) => datagram.ShutdownRequest;
      public override void Set(Datagram datagram, ShutdownRequest request)
        => datagram.ShutdownRequest = request;
    }

    /// <summary>
    /// Binds GuestLogEventsRequest to its case; Get yields null for datagrams of other kinds.
    /// </summary>
    public sealed class GuestLogEventsRequestAccessor: RequestAccessor<GuestLogEventsRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => 
          Datagram.RequestBodyOneofCase.GuestLogEventsRequest;
      public override GuestLogEventsRequest Get(Datagram datagram) => datagram.GuestLogEventsRequest;
      public override void Set(Datagram datagram, GuestLogEventsRequest request)
        => datagram.GuestLogEventsRequest = request;
    }

    /// <summary>
    /// Reads and writes SetVmMemorySizeRequest; the accessor does not look at the size value inside
    /// it.
    /// </summary>
    public sealed class SetVmMemorySizeRequestAccessor: RequestAccessor<SetVmMemorySizeRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.SetVmMemorySizeRequest;
      public override SetVmMemorySizeRequest Get(Datagram datagram) => datagram.SetVmMemorySizeRequest;
      public override void Set(Datagram datagram, SetVmMemorySizeRequest request)
        => datagram.SetVmMemorySizeRequest = request;
    }

    /// <summary>
    /// Binds LaunchFeedbackRequest to the case of the same name.
    /// </summary>
    public sealed class LaunchFeedbackRequestAccessor: RequestAccessor<LaunchFeedbackRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.LaunchFeedbackRequest;
      public override LaunchFeedbackRequest Get(Datagram datagram) => datagram.LaunchFeedbackRequest;
      public override void Set(Datagram datagram, LaunchFeedbackRequest request)
        => datagram.LaunchFeedbackRequest = request;
    }

    /// <summary>
    /// First of three Security accessors; SecurityTrigger, SecurityChallenge and SecuritySignal are
    /// separate oneof members, each with its own Type.
    /// </summary>
    public sealed class SecurityTriggerAccessor: RequestAccessor<SecurityTrigger>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.SecurityTrigger;
      public override SecurityTrigger Get(Datagram datagram) => datagram.SecurityTrigger;
      public override void Set(Datagram datagram, SecurityTrigger request)
        => datagram.SecurityTrigger = request;
    }

    /// <summary>
    /// Binds SecurityChallenge; Get returns null when the datagram carries SecurityTrigger or
    /// SecuritySignal instead.
    /// </summary>
    public sealed class SecurityChallengeAccessor: RequestAccessor<SecurityChallenge>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => 
          Datagram.RequestBodyOneofCase.SecurityChallenge;
      public override SecurityChallenge Get(Datagram datagram) => datagram.SecurityChallenge;
      public override void Set(Datagram datagram, SecurityChallenge request)
        => datagram.SecurityChallenge = request;
    }

    /// <summary>
    /// Binds SecuritySignal, the third of the Security members.
    /// </summary>
    public sealed class SecuritySignalAccessor: RequestAccessor<SecuritySignal>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.SecuritySignal;
      public override SecuritySignal Get(Datagram datagram) => datagram.SecuritySignal;
      public override void Set(Datagram datagram, SecuritySignal request)
        => datagram.SecuritySignal = request;
    }

    /// <summary>
    /// A state message carried in the request-body oneof; the setter parameter name differs from
    /// the others but the behaviour is the same.
    /// </summary>
    public sealed class GuestEventsStateAccessor: RequestAccessor<GuestEventsState>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.GuestEventsState;
      public override GuestEventsState Get(Datagram datagram) => datagram.GuestEventsState;
      public override void Set(Datagram datagram, GuestEventsState guestEventsState)
        => datagram.GuestEventsState = guestEventsState;
    }

    /// <summary>
    /// Binds DesktopClientState to its case; assignment replaces any other body in the datagram.
    /// </summary>
    public sealed class DesktopClientStateAccessor: RequestAccessor<DesktopClientState>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.DesktopClientState;
      public override DesktopClientState Get(Datagram datagram) => datagram.DesktopClientState;
      public override void Set(Datagram datagram, DesktopClientState desktopClientState)
        => datagram.DesktopClientState = desktopClientState;
    }

    /// <summary>
    /// Reads and writes SetGuestModeRequest.
    /// </summary>
    public sealed class SetGuestModeRequestAccessor: RequestAccessor<SetGuestModeRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.SetGuestModeRequest;
      public override SetGuestModeRequest Get(Datagram datagram) => datagram.SetGuestModeRequest;
      public override void Set(Datagram datagram, SetGuestModeRequest setGuestModeRequest)
        => datagram.SetGuestModeRequest = setGuestModeRequest;
    }

    /// <summary>
    /// Binds CompactGuestProcessesMemoryRequest; the declaration is wrapped across lines but has
    /// the same three members as every other request accessor.
    /// </summary>
    public sealed class CompactGuestProcessesMemoryRequestAccessor: 
      RequestAccessor<CompactGuestProcessesMemoryRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => 
        Datagram.RequestBodyOneofCase.CompactGuestProcessesMemoryRequest;
      public override CompactGuestProcessesMemoryRequest Get(Datagram datagram) => 
        datagram.CompactGuestProcessesMemoryRequest;
      public override void Set(Datagram datagram, 
          CompactGuestProcessesMemoryRequest compactGuestProcessesMemoryRequest) =>
        datagram.CompactGuestProcessesMemoryRequest = compactGuestProcessesMemoryRequest;
    }

    /// <summary>
    /// Binds PcsSystemHealthRequest; the report it pairs with uses a separate member, bound by
    /// PcsSystemHealthReportAccessor below.
    /// </summary>
    public sealed class PcsSystemHealthRequestAccessor: 
      RequestAccessor<PcsSystemHealthRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => 
        Datagram.RequestBodyOneofCase.PcsSystemHealthRequest;
      public override PcsSystemHealthRequest Get(Datagram datagram) => 
        datagram.PcsSystemHealthRequest;
      public override void Set(Datagram datagram, 
          PcsSystemHealthRequest pcsSystemHealthRequest) =>
        datagram.PcsSystemHealthRequest = pcsSystemHealthRequest;
    }

    /// <summary>
    /// Binds PcsSystemHealthReport, which travels in the request-body oneof like the request
    /// itself, so it too has a Type.
    /// </summary>
    public sealed class PcsSystemHealthReportAccessor: 
      RequestAccessor<PcsSystemHealthReport>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => 
        Datagram.RequestBodyOneofCase.PcsSystemHealthReport;
      public override PcsSystemHealthReport Get(Datagram datagram) => 
        datagram.PcsSystemHealthReport;
      public override void Set(Datagram datagram, 
          PcsSystemHealthReport pcsSystemHealthReport) =>
        datagram.PcsSystemHealthReport = pcsSystemHealthReport;
    }

    /// <summary>
    /// Binds PlayProtectScanRequest; the result is read through PlayProtectScanResultAccessor, a
    /// different member.
    /// </summary>
    public sealed class PlayProtectScanRequestAccessor: RequestAccessor<PlayProtectScanRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.PlayProtectScanRequest;
      public override PlayProtectScanRequest Get(Datagram datagram) => 
        datagram.PlayProtectScanRequest;
      public override void Set(Datagram datagram, PlayProtectScanRequest playProtectScanRequest) =>
        datagram.PlayProtectScanRequest = playProtectScanRequest;
    }

    /// <summary>
    /// Reads and writes PlayProtectScanResult; Get returns null on a datagram still holding the
    /// scan request.
    /// </summary>
    public sealed class PlayProtectScanResultAccessor: RequestAccessor<PlayProtectScanResult>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.PlayProtectScanResult;
      public override PlayProtectScanResult Get(Datagram datagram) => datagram.PlayProtectScanResult;
      public override void Set(Datagram datagram, PlayProtectScanResult playProtectScanResult) =>
        datagram.PlayProtectScanResult = playProtectScanResult;
    }

    /// <summary>
    /// Binds LaunchAdvancedSettingsRequest, separate from the LaunchSettingsRequest member bound
    /// further down.
    /// </summary>
    public sealed class LaunchAdvancedSettingsRequestAccessor : RequestAccessor<LaunchAdvancedSettingsRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.LaunchAdvancedSettingsRequest;
      public override LaunchAdvancedSettingsRequest Get(Datagram datagram) => datagram.LaunchAdvancedSettingsRequest;
      public override void Set(Datagram datagram, LaunchAdvancedSettingsRequest request) => datagram.LaunchAdvancedSettingsRequest = request;
    }

    /// <summary>
    /// Binds ConfirmAccountSwitchRequest to its case.
    /// </summary>
    public sealed class ConfirmAccountSwitchRequestAccessor: RequestAccessor<ConfirmAccountSwitchRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.ConfirmAccountSwitchRequest;
      public override ConfirmAccountSwitchRequest Get(Datagram datagram) => datagram.ConfirmAccountSwitchRequest;
      public override void Set(Datagram datagram, ConfirmAccountSwitchRequest request) => datagram.ConfirmAccountSwitchRequest = request;
    }

    /// <summary>
    /// Binds GuestNavigateRequest; distinct from ClientNavigateRequest, so each needs its own
    /// accessor.
    /// </summary>
    public sealed class GuestNavigateRequestAccessor: RequestAccessor<GuestNavigateRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => 
          Datagram.RequestBodyOneofCase.GuestNavigateRequest;
      public override GuestNavigateRequest Get(Datagram datagram) => datagram.GuestNavigateRequest;
      public override void Set(Datagram datagram, GuestNavigateRequest request)
        => datagram.GuestNavigateRequest = request;
    }

    /// <summary>
    /// Reads and writes OpenPostGameSurveyRequest.
    /// </summary>
    public sealed class OpenPostGameSurveyRequestAccessor: RequestAccessor<OpenPostGameSurveyRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => 
          Datagram.RequestBodyOneofCase.OpenPostGameSurveyRequest;
      public override OpenPostGameSurveyRequest Get(Datagram datagram) => datagram.OpenPostGameSurveyRequest;
      public override void Set(Datagram datagram, OpenPostGameSurveyRequest openPostGameSurveyRequest) =>
        datagram.OpenPostGameSurveyRequest = openPostGameSurveyRequest;
    }

    /// <summary>
    /// Binds ProcessPurchaseCompletionRequest, separate from the PreparePurchase and LaunchPurchase
    /// members above.
    /// </summary>
    public sealed class ProcessPurchaseCompletionRequestAccessor: RequestAccessor<ProcessPurchaseCompletionRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => 
          Datagram.RequestBodyOneofCase.ProcessPurchaseCompletionRequest;
      public override ProcessPurchaseCompletionRequest Get(Datagram datagram) => datagram.ProcessPurchaseCompletionRequest;
      public override void Set(Datagram datagram, ProcessPurchaseCompletionRequest processPurchaseCompletionRequest) =>
        datagram.ProcessPurchaseCompletionRequest = processPurchaseCompletionRequest;
    }

    /// <summary>
    /// Binds ResetAdIdRequest; the outcome travels in the ResetAdIdResult member bound below.
    /// </summary>
    public sealed class ResetAdIdRequestAccessor: RequestAccessor<ResetAdIdRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.ResetAdIdRequest;
      public override ResetAdIdRequest Get(Datagram datagram) => datagram.ResetAdIdRequest;
      public override void Set(Datagram datagram, ResetAdIdRequest request) => datagram.ResetAdIdRequest = request;
    }

    /// <summary>
    /// Reads and writes ResetAdIdResult as a request-body member, so it has a Type of its own.
    /// </summary>
    public sealed class ResetAdIdResultAccessor: RequestAccessor<ResetAdIdResult>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.ResetAdIdResult;
      public override ResetAdIdResult Get(Datagram datagram) => datagram.ResetAdIdResult;
      public override void Set(Datagram datagram, ResetAdIdResult result) => datagram.ResetAdIdResult = result;
    }

    /// <summary>
    /// Binds ResetPurchaseAuthSettingsRequest; its result uses the next accessor's member.
    /// </summary>
    public sealed class ResetPurchaseAuthSettingsRequestAccessor: RequestAccessor<ResetPurchaseAuthSettingsRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.ResetPurchaseAuthSettingsRequest;
      public override ResetPurchaseAuthSettingsRequest Get(Datagram datagram) => datagram.ResetPurchaseAuthSettingsRequest;
      public override void Set(Datagram datagram, ResetPurchaseAuthSettingsRequest request) => datagram.ResetPurchaseAuthSettingsRequest = request;
    }

    /// <summary>
    /// Binds ResetPurchaseAuthSettingsResult to its own case in the request-body oneof.
    /// </summary>
    public sealed class ResetPurchaseAuthSettingsResultAccessor: RequestAccessor<ResetPurchaseAuthSettingsResult>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.ResetPurchaseAuthSettingsResult;
      public override ResetPurchaseAuthSettingsResult Get(Datagram datagram) => datagram.ResetPurchaseAuthSettingsResult;
      public override void Set(Datagram datagram, ResetPurchaseAuthSettingsResult result) => datagram.ResetPurchaseAuthSettingsResult = result;
    }

    /// <summary>
    /// Binds SetAndroidDisplayRequest to its case.
    /// </summary>
    public sealed class SetAndroidDisplayRequestAccessor : RequestAccessor<SetAndroidDisplayRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.SetAndroidDisplayRequest;
      public override SetAndroidDisplayRequest Get(Datagram datagram) => datagram.SetAndroidDisplayRequest;
      public override void Set(Datagram datagram, SetAndroidDisplayRequest setAndroidDisplayRequest) => datagram.SetAndroidDisplayRequest = setAndroidDisplayRequest;
    }

    /// <summary>
    /// Reads and writes ChangeAndroidResolutionRequest; the accessor does not check the resolution
    /// it carries.
    /// </summary>
    public sealed class ChangeAndroidResolutionRequestAccessor : RequestAccessor<ChangeAndroidResolutionRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.ChangeAndroidResolutionRequest;
      public override ChangeAndroidResolutionRequest Get(Datagram datagram) => datagram.ChangeAndroidResolutionRequest;
      public override void Set(Datagram datagram, ChangeAndroidResolutionRequest changeAndroidResolutionRequest) => datagram.ChangeAndroidResolutionRequest = changeAndroidResolutionRequest;
    }

    /// <summary>
    /// Binds SetMouseInputModeRequest.
    /// </summary>
    public sealed class SetMouseInputModeRequestAccessor : RequestAccessor<SetMouseInputModeRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.SetMouseInputModeRequest;
      public override SetMouseInputModeRequest Get(Datagram datagram) => datagram.SetMouseInputModeRequest;
      public override void Set(Datagram datagram, SetMouseInputModeRequest setMouseInputModeRequest) => datagram.SetMouseInputModeRequest = setMouseInputModeRequest;
    }

    /// <summary>
    /// Binds LaunchOssLicensePageRequest to the case of the same name.
    /// </summary>
    public sealed class LaunchOssLicensePageRequestAccessor : RequestAccessor<LaunchOssLicensePageRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.LaunchOssLicensePageRequest;
      public override LaunchOssLicensePageRequest Get(Datagram datagram) => datagram.LaunchOssLicensePageRequest;
      public override void Set(Datagram datagram, LaunchOssLicensePageRequest request) => datagram.LaunchOssLicensePageRequest = request;
    }

    /// <summary>
    /// The class name ends in RequestAccessor, but the type, case and property are
    /// WindowSettingsState, a state message in the request-body oneof.
    /// </summary>
    public sealed class WindowSettingsStateRequestAccessor : RequestAccessor<WindowSettingsState>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.WindowSettingsState;
      public override WindowSettingsState Get(Datagram datagram) => datagram.WindowSettingsState;
      public override void Set(Datagram datagram, WindowSettingsState windowSettingsState) => datagram.WindowSettingsState = windowSettingsState;
    }

    /// <summary>
    /// Binds SetAudioStateRequest, separate from the KiwiVmAudioStates member above.
    /// </summary>
    public sealed class SetAudioStateRequestAccessor : RequestAccessor<SetAudioStateRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.SetAudioStateRequest;
      public override SetAudioStateRequest Get(Datagram datagram) => datagram.SetAudioStateRequest;
      public override void Set(Datagram datagram, SetAudioStateRequest setAudioStateRequest) => datagram.SetAudioStateRequest = setAudioStateRequest;
    }

    /// <summary>
    /// Binds ShowOverlaySubpageRequest; SetOverlayStateRequest below is a different member.
    /// </summary>
    public sealed class ShowOverlaySubpageRequestAccessor : RequestAccessor<ShowOverlaySubpageRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.ShowOverlaySubpageRequest;
      public override ShowOverlaySubpageRequest Get(Datagram datagram) => datagram.ShowOverlaySubpageRequest;
      public override void Set(Datagram datagram, ShowOverlaySubpageRequest request) => datagram.ShowOverlaySubpageRequest = request;
    }

    /// <summary>
    /// Reads and writes SetOverlayStateRequest.
    /// </summary>
    public sealed class SetOverlayStateRequestAccessor : RequestAccessor<SetOverlayStateRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.SetOverlayStateRequest;
      public override SetOverlayStateRequest Get(Datagram datagram) => datagram.SetOverlayStateRequest;
      public override void Set(Datagram datagram, SetOverlayStateRequest setOverlayStateRequest) => datagram.SetOverlayStateRequest = setOverlayStateRequest;
    }

    /// <summary>
    /// Binds SuspendVmRequest; ResumeVmRequestAccessor below binds the opposite member.
    /// </summary>
    public sealed class SuspendVmRequestAccessor : RequestAccessor<SuspendVmRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.SuspendVmRequest;
      public override SuspendVmRequest Get(Datagram datagram) => datagram.SuspendVmRequest;
      public override void Set(Datagram datagram, SuspendVmRequest request) => datagram.SuspendVmRequest = request;
    }

    /// <summary>
    /// Binds ResumeVmRequest to its case.
    /// </summary>
    public sealed class ResumeVmRequestAccessor : RequestAccessor<ResumeVmRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.ResumeVmRequest;
      public override ResumeVmRequest Get(Datagram datagram) => datagram.ResumeVmRequest;
      public override void Set(Datagram datagram, ResumeVmRequest request) => datagram.ResumeVmRequest = request;
    }

    /// <summary>
    /// Reads and writes SetAuthTokenRequest; the accessor moves the message without reading its
    /// contents.
    /// </summary>
    public sealed class SetAuthTokenRequestAccessor : RequestAccessor<SetAuthTokenRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.SetAuthTokenRequest;
      public override SetAuthTokenRequest Get(Datagram datagram) => datagram.SetAuthTokenRequest;
      public override void Set(Datagram datagram, SetAuthTokenRequest setAuthTokenRequest) => datagram.SetAuthTokenRequest = setAuthTokenRequest;
    }

    /// <summary>
    /// Binds ForegroundingPermissionRequest; its result uses the member bound by the next accessor.
    /// </summary>
    public sealed class ForegroundingPermissionRequestAccessor: RequestAccessor<ForegroundingPermissionRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.ForegroundingPermissionRequest;
      public override ForegroundingPermissionRequest Get(Datagram datagram) => datagram.ForegroundingPermissionRequest;
      public override void Set(Datagram datagram, ForegroundingPermissionRequest foregroundingPermissionRequest) => datagram.ForegroundingPermissionRequest = foregroundingPermissionRequest;
    }

    /// <summary>
    /// Binds ForegroundingPermissionResult as a request-body member with its own Type.
    /// </summary>
    public sealed class ForegroundingPermissionResultAccessor: RequestAccessor<ForegroundingPermissionResult>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.ForegroundingPermissionResult;
      public override ForegroundingPermissionResult Get(Datagram datagram) => datagram.ForegroundingPermissionResult;
      public override void Set(Datagram datagram, ForegroundingPermissionResult result) => datagram.ForegroundingPermissionResult = result;
    }

    /// <summary>
    /// Binds GuestTraceResult; the matching request is bound by GuestTraceRequestAccessor further
    /// down.
    /// </summary>
    public sealed class GuestTraceResultAccessor: RequestAccessor<GuestTraceResult>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.GuestTraceResult;
      public override GuestTraceResult Get(Datagram datagram) => datagram.GuestTraceResult;

      /// <summary>
      /// Assigning replaces whatever request body the datagram held, including a GuestTraceRequest.
      /// </summary>
      public override void Set(Datagram datagram, GuestTraceResult result) => datagram.GuestTraceResult = result;
    }

    /// <summary>
    /// Binds SessionInvariantsRequest, not to be confused with the SyncSessionInvariantsRequest
    /// member bound earlier.
    /// </summary>
    public sealed class SessionInvariantsRequestAccessor: RequestAccessor<SessionInvariantsRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.SessionInvariantsRequest;
      public override SessionInvariantsRequest Get(Datagram datagram) => datagram.SessionInvariantsRequest;
      public override void Set(Datagram datagram, SessionInvariantsRequest request) => datagram.SessionInvariantsRequest = request;
    }
    
    /// <summary>
    /// Binds GlobalStateRequest to its case.
    /// </summary>
    public sealed class GlobalStateRequestAccessor : RequestAccessor<GlobalStateRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.GlobalStateRequest;
      public override GlobalStateRequest Get(Datagram datagram) => datagram.GlobalStateRequest;
      public override void Set(Datagram datagram, GlobalStateRequest request) => datagram.GlobalStateRequest = request;
    }

    /// <summary>
    /// Reads and writes CrashReportRequest.
    /// </summary>
    public sealed class CrashReportRequestAccessor : RequestAccessor<CrashReportRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.CrashReportRequest;
      public override CrashReportRequest Get(Datagram datagram) => datagram.CrashReportRequest;
      public override void Set(Datagram datagram, CrashReportRequest request) => datagram.CrashReportRequest = request;
    }

    /// <summary>
    /// Binds ConfigureHypervisorRequest to its case.
    /// </summary>
    public sealed class ConfigureHypervisorRequestAccessor : RequestAccessor<ConfigureHypervisorRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.ConfigureHypervisorRequest;
      public override ConfigureHypervisorRequest Get(Datagram datagram) => datagram.ConfigureHypervisorRequest;
      public override void Set(Datagram datagram, ConfigureHypervisorRequest request) => datagram.ConfigureHypervisorRequest = request;
    }

    /// <summary>
    /// Binds KiwiVmSystemHealthRequest; it mirrors PcsSystemHealthRequestAccessor but uses its own
    /// member.
    /// </summary>
    public sealed class KiwiVmSystemHealthRequestAccessor : RequestAccessor<KiwiVmSystemHealthRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.KiwiVmSystemHealthRequest;
      public override KiwiVmSystemHealthRequest Get(Datagram datagram) => datagram.KiwiVmSystemHealthRequest;
      public override void Set(Datagram datagram, KiwiVmSystemHealthRequest kiwiVmSystemHealthRequest) => datagram.KiwiVmSystemHealthRequest = kiwiVmSystemHealthRequest;
    }

    /// <summary>
    /// Binds KiwiVmSystemHealthReport, the report counterpart, carried in the request-body oneof.
    /// </summary>
    public sealed class KiwiVmSystemHealthReportAccessor : RequestAccessor<KiwiVmSystemHealthReport>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.KiwiVmSystemHealthReport;
      public override KiwiVmSystemHealthReport Get(Datagram datagram) => datagram.KiwiVmSystemHealthReport;
      public override void Set(Datagram datagram, KiwiVmSystemHealthReport kiwiVmSystemHealthReport) => datagram.KiwiVmSystemHealthReport = kiwiVmSystemHealthReport;
    }

    /// <summary>
    /// Binds LaunchSettingsRequest, separate from LaunchAdvancedSettingsRequest.
    /// </summary>
    public sealed class LaunchSettingsRequestAccessor: RequestAccessor<LaunchSettingsRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.LaunchSettingsRequest;
      public override LaunchSettingsRequest Get(Datagram datagram) => datagram.LaunchSettingsRequest;
      public override void Set(Datagram datagram, LaunchSettingsRequest request)
        => datagram.LaunchSettingsRequest = request;
    }

    /// <summary>
    /// First of three MiniBugReport accessors: collect, cancel and result each have their own
    /// member and Type.
    /// </summary>
    public sealed class CollectMiniBugReportRequestAccessor: RequestAccessor<CollectMiniBugReportRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.CollectMiniBugReportRequest;
      public override CollectMiniBugReportRequest Get(Datagram datagram) => datagram.CollectMiniBugReportRequest;
      public override void Set(Datagram datagram, CollectMiniBugReportRequest request)
        => datagram.CollectMiniBugReportRequest = request;
    }

    /// <summary>
    /// Binds CancelMiniBugReportCollectionRequest; Get returns null on a datagram holding the
    /// collect request.
    /// </summary>
    public sealed class CancelMiniBugReportCollectionRequestAccessor: RequestAccessor<CancelMiniBugReportCollectionRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.CancelMiniBugReportCollectionRequest;
      public override CancelMiniBugReportCollectionRequest Get(Datagram datagram) => datagram.CancelMiniBugReportCollectionRequest;
      public override void Set(Datagram datagram, CancelMiniBugReportCollectionRequest request)
        => datagram.CancelMiniBugReportCollectionRequest = request;
    }

    /// <summary>
    /// Binds MiniBugReportResult to its case.
    /// </summary>
    public sealed class MiniBugReportResultAccessor: RequestAccessor<MiniBugReportResult>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.MiniBugReportResult;
      public override MiniBugReportResult Get(Datagram datagram) => datagram.MiniBugReportResult;
      public override void Set(Datagram datagram, MiniBugReportResult result)
        => datagram.MiniBugReportResult = result;
    }

    /// <summary>
    /// Binds ShowAboutBoxRequest.
    /// </summary>
    public sealed class ShowAboutBoxRequestAccessor: RequestAccessor<ShowAboutBoxRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.ShowAboutBoxRequest;
      public override ShowAboutBoxRequest Get(Datagram datagram) => datagram.ShowAboutBoxRequest;
      public override void Set(Datagram datagram, ShowAboutBoxRequest request)
        => datagram.ShowAboutBoxRequest = request;
    }

    /// <summary>
    /// Reads and writes ChangeVolumeControlRequest.
    /// </summary>
    public sealed class ChangeVolumeControlRequestAccessor : RequestAccessor<ChangeVolumeControlRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.ChangeVolumeControlRequest;
      public override ChangeVolumeControlRequest Get(Datagram datagram) => datagram.ChangeVolumeControlRequest;
      public override void Set(Datagram datagram, ChangeVolumeControlRequest changeVolumeControlRequest) => datagram.ChangeVolumeControlRequest = changeVolumeControlRequest;
    }

    /// <summary>
    /// Binds SetTombstoneProtoStateRequest to its case.
    /// </summary>
    public sealed class SetTombstoneProtoStateRequestAccessor: RequestAccessor<SetTombstoneProtoStateRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
      Datagram.RequestBodyOneofCase.SetTombstoneProtoStateRequest;
      public override SetTombstoneProtoStateRequest Get(Datagram datagram) => datagram.SetTombstoneProtoStateRequest;
      public override void Set(Datagram datagram, SetTombstoneProtoStateRequest setTombstoneProtoStateRequest) => datagram.SetTombstoneProtoStateRequest = setTombstoneProtoStateRequest;
    }

    /// <summary>
    /// Binds InAppPurchaseHintRequest.
    /// </summary>
    public sealed class InAppPurchaseHintRequestAccessor : RequestAccessor<InAppPurchaseHintRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.InAppPurchaseHintRequest;
      public override InAppPurchaseHintRequest Get(Datagram datagram) => datagram.InAppPurchaseHintRequest;
      public override void Set(Datagram datagram, InAppPurchaseHintRequest request) => datagram.InAppPurchaseHintRequest = request;
    }

    /// <summary>
    /// Binds CreateShortcutsRequest to its case.
    /// </summary>
    public sealed class CreateShortcutsRequestAccessor: RequestAccessor<CreateShortcutsRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.CreateShortcutsRequest;
      public override CreateShortcutsRequest Get(Datagram datagram) => datagram.CreateShortcutsRequest;
      public override void Set(Datagram datagram, CreateShortcutsRequest request)
        => datagram.CreateShortcutsRequest = request;
    }

    /// <summary>
    /// Binds AllowForegroundWindowRequest, separate from the ForegroundingPermission members above.
    /// </summary>
    public sealed class AllowForegroundWindowRequestAccessor : RequestAccessor<AllowForegroundWindowRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.AllowForegroundWindowRequest;
      public override AllowForegroundWindowRequest Get(Datagram datagram) => datagram.AllowForegroundWindowRequest;
      public override void Set(Datagram datagram, AllowForegroundWindowRequest request) => datagram.AllowForegroundWindowRequest = request;
    }

    /// <summary>
    /// Binds SleepVmRequest; its reply travels in the SleepVmResponse member bound below.
    /// </summary>
    public sealed class SleepVmRequestAccessor : RequestAccessor<SleepVmRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.SleepVmRequest;
      public override SleepVmRequest Get(Datagram datagram) => datagram.SleepVmRequest;
      public override void Set(Datagram datagram, SleepVmRequest request) => datagram.SleepVmRequest = request;
    }

    /// <summary>
    /// Binds SnapshotVmRequest; its reply uses the SnapshotVmResponse member.
    /// </summary>
    public sealed class SnapshotVmRequestAccessor : RequestAccessor<SnapshotVmRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.SnapshotVmRequest;
      public override SnapshotVmRequest Get(Datagram datagram) => datagram.SnapshotVmRequest;
      public override void Set(Datagram datagram, SnapshotVmRequest request) => datagram.SnapshotVmRequest = request;
    }

    /// <summary>
    /// Binds KillVmRequest to its case; no response accessor for it appears here.
    /// </summary>
    public sealed class KillVmRequestAccessor: RequestAccessor<KillVmRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.KillVmRequest;
      public override KillVmRequest Get(Datagram datagram) => datagram.KillVmRequest;
      public override void Set(Datagram datagram, KillVmRequest request) => datagram.KillVmRequest = request;
    }
    /// <summary>
    /// Derives from RequestAccessor despite its name, so SleepVmResponse is a request-body member
    /// with a Type.
    /// </summary>
    public sealed class SleepVmResponseAccessor : RequestAccessor<SleepVmResponse>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.SleepVmResponse;
      public override SleepVmResponse Get(Datagram datagram) => datagram.SleepVmResponse;
      public override void Set(Datagram datagram, SleepVmResponse response) => datagram.SleepVmResponse = response;
    }

    /// <summary>
    /// Same arrangement for SnapshotVmResponse: a request-body member read and written like any
    /// request.
    /// </summary>
    public sealed class SnapshotVmResponseAccessor : RequestAccessor<SnapshotVmResponse>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.SnapshotVmResponse;
      public override SnapshotVmResponse Get(Datagram datagram) => datagram.SnapshotVmResponse;
      public override void Set(Datagram datagram, SnapshotVmResponse response) => datagram.SnapshotVmResponse = response;
    }

    /// <summary>
    /// Binds AndroidNotificationRequest; actions on a notification use the separate
    /// AndroidNotificationAction member.
    /// </summary>
    public sealed class AndroidNotificationRequestAccessor: RequestAccessor<AndroidNotificationRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.AndroidNotificationRequest;
      public override AndroidNotificationRequest Get(Datagram datagram) => datagram.AndroidNotificationRequest;
      public override void Set(Datagram datagram, AndroidNotificationRequest request)
        => datagram.AndroidNotificationRequest = request;
    }

    /// <summary>
    /// Binds AndroidNotificationAction to its case; the setter parameter is named action but
    /// behaves like every other Set.
    /// </summary>
    public sealed class AndroidNotificationActionAccessor: RequestAccessor<AndroidNotificationAction>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.AndroidNotificationAction;
      public override AndroidNotificationAction Get(Datagram datagram) => datagram.AndroidNotificationAction;
      public override void Set(Datagram datagram, AndroidNotificationAction action)
        => datagram.AndroidNotificationAction = action;
    }

    /// <summary>
    /// Binds SetContinuationDeepLinkRequest.
    /// </summary>
    public sealed class SetContinuationDeepLinkRequestAccessor: RequestAccessor<SetContinuationDeepLinkRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.SetContinuationDeepLinkRequest;
      public override SetContinuationDeepLinkRequest Get(Datagram datagram) => datagram.SetContinuationDeepLinkRequest;
      public override void Set(Datagram datagram, SetContinuationDeepLinkRequest request)
        => datagram.SetContinuationDeepLinkRequest = request;
    }

    /// <summary>
    /// Create, remove and clear each have a request and a result accessor; this one binds
    /// CreateAndroidUserRequest.
    /// </summary>
    public sealed class CreateAndroidUserRequestAccessor : RequestAccessor<CreateAndroidUserRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.CreateAndroidUserRequest;
      public override CreateAndroidUserRequest Get(Datagram datagram) => datagram.CreateAndroidUserRequest;
      public override void Set(Datagram datagram, CreateAndroidUserRequest request) => datagram.CreateAndroidUserRequest = request;
    }

    /// <summary>
    /// Binds RemoveAndroidUserRequest to its case.
    /// </summary>
    public sealed class RemoveAndroidUserRequestAccessor : RequestAccessor<RemoveAndroidUserRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.RemoveAndroidUserRequest;
      public override RemoveAndroidUserRequest Get(Datagram datagram) => datagram.RemoveAndroidUserRequest;
      public override void Set(Datagram datagram, RemoveAndroidUserRequest request) => datagram.RemoveAndroidUserRequest = request;
    }

    /// <summary>
    /// Binds ClearAndroidUserRequest.
    /// </summary>
    public sealed class ClearAndroidUserRequestAccessor : RequestAccessor<ClearAndroidUserRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.ClearAndroidUserRequest;
      public override ClearAndroidUserRequest Get(Datagram datagram) => datagram.ClearAndroidUserRequest;
      public override void Set(Datagram datagram, ClearAndroidUserRequest request) => datagram.ClearAndroidUserRequest = request;
    }

    /// <summary>
    /// Binds CreateAndroidUserResult, carried as a request-body member.
    /// </summary>
    public sealed class CreateAndroidUserResultAccessor : RequestAccessor<CreateAndroidUserResult>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.CreateAndroidUserResult;
      public override CreateAndroidUserResult Get(Datagram datagram) => datagram.CreateAndroidUserResult;
      public override void Set(Datagram datagram, CreateAndroidUserResult result) => datagram.CreateAndroidUserResult = result;
    }

    /// <summary>
    /// Binds RemoveAndroidUserResult.
    /// </summary>
    public sealed class RemoveAndroidUserResultAccessor : RequestAccessor<RemoveAndroidUserResult>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.RemoveAndroidUserResult;
      public override RemoveAndroidUserResult Get(Datagram datagram) => datagram.RemoveAndroidUserResult;
      public override void Set(Datagram datagram, RemoveAndroidUserResult result) => datagram.RemoveAndroidUserResult = result;
    }

    /// <summary>
    /// Binds ClearAndroidUserResult to its case.
    /// </summary>
    public sealed class ClearAndroidUserResultAccessor : RequestAccessor<ClearAndroidUserResult>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.ClearAndroidUserResult;
      public override ClearAndroidUserResult Get(Datagram datagram) => datagram.ClearAndroidUserResult;
      public override void Set(Datagram datagram, ClearAndroidUserResult result) => datagram.ClearAndroidUserResult = result;
    }

    /// <summary>
    /// Binds UpdateWindowsClipboardRequest; the Android direction uses the next accessor's member.
    /// </summary>
    public sealed class UpdateWindowsClipboardRequestAccessor: RequestAccessor<UpdateWindowsClipboardRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.UpdateWindowsClipboardRequest;
      public override UpdateWindowsClipboardRequest Get(Datagram datagram) => datagram.UpdateWindowsClipboardRequest;
      public override void Set(Datagram datagram, UpdateWindowsClipboardRequest request)
        => datagram.UpdateWindowsClipboardRequest = request;
    }

    /// <summary>
    /// Binds UpdateAndroidClipboardRequest to its case.
    /// </summary>
    public sealed class UpdateAndroidClipboardRequestAccessor: RequestAccessor<UpdateAndroidClipboardRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.UpdateAndroidClipboardRequest;
      public override UpdateAndroidClipboardRequest Get(Datagram datagram) => datagram.UpdateAndroidClipboardRequest;
      public override void Set(Datagram datagram, UpdateAndroidClipboardRequest request)
        => datagram.UpdateAndroidClipboardRequest = request;
    }

    /// <summary>
    /// Binds GuestTraceRequest; the result is read through GuestTraceResultAccessor above.
    /// </summary>
    public sealed class GuestTraceRequestAccessor: RequestAccessor<GuestTraceRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.GuestTraceRequest;
      public override GuestTraceRequest Get(Datagram datagram) => datagram.GuestTraceRequest;
      public override void Set(Datagram datagram, GuestTraceRequest request)
        => datagram.GuestTraceRequest = request;
    }

    /// <summary>
    /// Binds SetGuestVsyncRequest.
    /// </summary>
    public sealed class SetGuestVsyncRequestAccessor: RequestAccessor<SetGuestVsyncRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.SetGuestVsyncRequest;
      public override SetGuestVsyncRequest Get(Datagram datagram) => datagram.SetGuestVsyncRequest;
      public override void Set(Datagram datagram, SetGuestVsyncRequest request)
        => datagram.SetGuestVsyncRequest = request;
    }

    /// <summary>
    /// Binds ChangeCursorRequest to its case.
    /// </summary>
    public sealed class ChangeCursorRequestAccessor : RequestAccessor<ChangeCursorRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.ChangeCursorRequest;
      public override ChangeCursorRequest Get(Datagram datagram) => datagram.ChangeCursorRequest;
      public override void Set(Datagram datagram, ChangeCursorRequest request) => datagram.ChangeCursorRequest = request;
    }

    /// <summary>
    /// Binds UpdateSidebarStateRequest; ToggleSidebarVisibilityRequest further down is a separate
    /// member.
    /// </summary>
    public sealed class UpdateSidebarStateRequestAccessor : RequestAccessor<UpdateSidebarStateRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.UpdateSidebarStateRequest;
      public override UpdateSidebarStateRequest Get(Datagram datagram) => datagram.UpdateSidebarStateRequest;
      public override void Set(Datagram datagram, UpdateSidebarStateRequest request) => datagram.UpdateSidebarStateRequest = request;
    }

    /// <summary>
    /// Binds ProcessSidebarUserActionRequest.
    /// </summary>
    public sealed class ProcessSidebarUserActionRequestAccessor : RequestAccessor<ProcessSidebarUserActionRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.ProcessSidebarUserActionRequest;
      public override ProcessSidebarUserActionRequest Get(Datagram datagram) => datagram.ProcessSidebarUserActionRequest;
      public override void Set(Datagram datagram, ProcessSidebarUserActionRequest request) => datagram.ProcessSidebarUserActionRequest = request;
    }

    /// <summary>
    /// Binds UpdateProfileInfoRequest to its case.
    /// </summary>
    public sealed class UpdateProfileInfoRequestAccessor : RequestAccessor<UpdateProfileInfoRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.UpdateProfileInfoRequest;
      public override UpdateProfileInfoRequest Get(Datagram datagram) => datagram.UpdateProfileInfoRequest;
      public override void Set(Datagram datagram, UpdateProfileInfoRequest request) => datagram.UpdateProfileInfoRequest = request;
    }

    /// <summary>
    /// Binds GuestUseKiwiMouseRequest.
    /// </summary>
    public sealed class GuestUseKiwiMouseRequestAccessor : RequestAccessor<GuestUseKiwiMouseRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.GuestUseKiwiMouseRequest;
      public override GuestUseKiwiMouseRequest Get(Datagram datagram) => datagram.GuestUseKiwiMouseRequest;
      public override void Set(Datagram datagram, GuestUseKiwiMouseRequest request) => datagram.GuestUseKiwiMouseRequest = request;
    }

    /// <summary>
    /// Binds UpdateNotificationSettingsRequest, separate from ChangeNotificationSettingsRequest
    /// below.
    /// </summary>
    public sealed class UpdateNotificationSettingsRequestAccessor: RequestAccessor<UpdateNotificationSettingsRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.UpdateNotificationSettingsRequest;
      public override UpdateNotificationSettingsRequest Get(Datagram datagram) => datagram.UpdateNotificationSettingsRequest;
      public override void Set(Datagram datagram, UpdateNotificationSettingsRequest request)
        => datagram.UpdateNotificationSettingsRequest = request;
    }

    /// <summary>
    /// Binds UpdateInstallLocationInfoRequest; the Get variant is bound further down.
    /// </summary>
    public sealed class UpdateInstallLocationInfoRequestAccessor : RequestAccessor<UpdateInstallLocationInfoRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.UpdateInstallLocationInfoRequest;
      public override UpdateInstallLocationInfoRequest Get(Datagram datagram) => datagram.UpdateInstallLocationInfoRequest;
      public override void Set(Datagram datagram, UpdateInstallLocationInfoRequest request) => datagram.UpdateInstallLocationInfoRequest = request;
    }

    /// <summary>
    /// Binds ChangeNotificationSettingsRequest to its case.
    /// </summary>
    public sealed class ChangeNotificationSettingsRequestAccessor: RequestAccessor<ChangeNotificationSettingsRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.ChangeNotificationSettingsRequest;
      public override ChangeNotificationSettingsRequest Get(Datagram datagram) => datagram.ChangeNotificationSettingsRequest;
      public override void Set(Datagram datagram, ChangeNotificationSettingsRequest request)
        => datagram.ChangeNotificationSettingsRequest = request;
    }

    /// <summary>
    /// Binds RefreshWindowsNotificationSettingRequest.
    /// </summary>
    public sealed class RefreshWindowsNotificationSettingRequestAccessor: RequestAccessor<RefreshWindowsNotificationSettingRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.RefreshWindowsNotificationSettingRequest;
      public override RefreshWindowsNotificationSettingRequest Get(Datagram datagram) => datagram.RefreshWindowsNotificationSettingRequest;
      public override void Set(Datagram datagram, RefreshWindowsNotificationSettingRequest request)
        => datagram.RefreshWindowsNotificationSettingRequest = request;
    }

    /// <summary>
    /// Binds GetInstallLocationInfoRequest, distinct from the Update variant above.
    /// </summary>
    public sealed class GetInstallLocationInfoRequestAccessor: RequestAccessor<GetInstallLocationInfoRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.GetInstallLocationInfoRequest;
      public override GetInstallLocationInfoRequest Get(Datagram datagram) => datagram.GetInstallLocationInfoRequest;
      public override void Set(Datagram datagram, GetInstallLocationInfoRequest request)
        => datagram.GetInstallLocationInfoRequest = request;
    }

    /// <summary>
    /// Binds SecureEnvState to its case in the request-body oneof.
    /// </summary>
    public sealed class SecureEnvStateAccessor: RequestAccessor<SecureEnvState>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => 
          Datagram.RequestBodyOneofCase.SecureEnvState;
      public override SecureEnvState Get(Datagram datagram) => datagram.SecureEnvState;
      public override void Set(Datagram datagram, SecureEnvState request)
        => datagram.SecureEnvState = request;
    }

    /// <summary>
    /// The class name omits the Set prefix that the type, case and property
    /// SetSecureEnvConfigRequest all carry.
    /// </summary>
    public sealed class SecureEnvConfigRequestAccessor: RequestAccessor<SetSecureEnvConfigRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => 
          Datagram.RequestBodyOneofCase.SetSecureEnvConfigRequest;
      public override SetSecureEnvConfigRequest Get(Datagram datagram) => datagram.SetSecureEnvConfigRequest;
      public override void Set(Datagram datagram, SetSecureEnvConfigRequest request)
        => datagram.SetSecureEnvConfigRequest = request;
    }

    /// <summary>
    /// Binds ToggleSidebarVisibilityRequest.
    /// </summary>
    public sealed class ToggleSidebarVisibilityRequestAccessor : RequestAccessor<ToggleSidebarVisibilityRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.ToggleSidebarVisibilityRequest;
      public override ToggleSidebarVisibilityRequest Get(Datagram datagram) => datagram.ToggleSidebarVisibilityRequest;
      public override void Set(Datagram datagram, ToggleSidebarVisibilityRequest request) => datagram.ToggleSidebarVisibilityRequest = request;
    }

    /// <summary>
    /// Binds SharpeningFilterRequest to its case.
    /// </summary>
    public sealed class SharpeningFilterRequestAccessor: RequestAccessor<SharpeningFilterRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => Datagram.RequestBodyOneofCase.SharpeningFilterRequest;
      public override SharpeningFilterRequest Get(Datagram datagram) => datagram.SharpeningFilterRequest;
      public override void Set(Datagram datagram, SharpeningFilterRequest request) => datagram.SharpeningFilterRequest = request;
    }

    /// <summary>
    /// Binds UpdateDeveloperModeRequest; the brace placement differs from its neighbours but the
    /// members are the usual three.
    /// </summary>
    public sealed class UpdateDeveloperModeRequestAccessor : RequestAccessor<UpdateDeveloperModeRequest> {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.UpdateDeveloperModeRequest;
      public override UpdateDeveloperModeRequest Get(Datagram datagram) =>
          datagram.UpdateDeveloperModeRequest;
      public override void Set(Datagram datagram, UpdateDeveloperModeRequest request) =>
          datagram.UpdateDeveloperModeRequest = request;
    }

    /// <summary>
    /// Binds StartEmulatorInstallRequest to its case.
    /// </summary>
    public sealed class StartEmulatorInstallRequestAccessor
        : RequestAccessor<StartEmulatorInstallRequest> {
      public override Datagram.RequestBodyOneofCase OneofCase =>
          Datagram.RequestBodyOneofCase.StartEmulatorInstallRequest;
      public override StartEmulatorInstallRequest Get(Datagram datagram) =>
          datagram.StartEmulatorInstallRequest;
      public override void Set(Datagram datagram, StartEmulatorInstallRequest request) =>
          datagram.StartEmulatorInstallRequest = request;
    }

    /// <summary>
    /// Binds FilePickerRequest; its reply uses the FilePickerResponse member bound next.
    /// </summary>
    public sealed class FilePickerRequestAccessor: RequestAccessor<FilePickerRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => 
          Datagram.RequestBodyOneofCase.FilePickerRequest;
      public override FilePickerRequest Get(Datagram datagram) => datagram.FilePickerRequest;
      public override void Set(Datagram datagram, FilePickerRequest request)
        => datagram.FilePickerRequest = request;
    }

    /// <summary>
    /// Derives from RequestAccessor, so FilePickerResponse is read and written as a request-body
    /// member with its own Type.
    /// </summary>
    public sealed class FilePickerResponseAccessor: RequestAccessor<FilePickerResponse>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => 
          Datagram.RequestBodyOneofCase.FilePickerResponse;
      public override FilePickerResponse Get(Datagram datagram) => datagram.FilePickerResponse;
      public override void Set(Datagram datagram, FilePickerResponse request)
        => datagram.FilePickerResponse = request;
    }

    /// <summary>
    /// Binds PrepareFileForAndroidRequest; its reply is bound by the next accessor.
    /// </summary>
    public sealed class PrepareFileForAndroidRequestAccessor: RequestAccessor<PrepareFileForAndroidRequest>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => 
          Datagram.RequestBodyOneofCase.PrepareFileForAndroidRequest;
      public override PrepareFileForAndroidRequest Get(Datagram datagram) => datagram.PrepareFileForAndroidRequest;
      public override void Set(Datagram datagram, PrepareFileForAndroidRequest request)
        => datagram.PrepareFileForAndroidRequest = request;
    }

    /// <summary>
    /// Binds PrepareFileForAndroidResponse as a request-body member.
    /// </summary>
    public sealed class PrepareFileForAndroidResponseAccessor: RequestAccessor<PrepareFileForAndroidResponse>
    {
      public override Datagram.RequestBodyOneofCase OneofCase => 
          Datagram.RequestBodyOneofCase.PrepareFileForAndroidResponse;
      public override PrepareFileForAndroidResponse Get(Datagram datagram) => datagram.PrepareFileForAndroidResponse;
      public override void Set(Datagram datagram, PrepareFileForAndroidResponse request)
        => datagram.PrepareFileForAndroidResponse = request;
    }

    /// <summary>
    /// A ResponseAccessor with no case or Type; it reads and writes the datagram's EmptyResponse
    /// property.
    /// </summary>
    public sealed class EmptyResponseAccessor: ResponseAccessor<EmptyResponse>
    {
      public override EmptyResponse Get(Datagram datagram) => datagram.EmptyResponse;
      public override void Set(Datagram datagram, EmptyResponse response) => datagram.EmptyResponse = response;
    }

    /// <summary>
    /// A ResponseAccessor over the datagram's UnknownMessageResponse property; like the other
    /// response accessors, it adds no logic beyond the property access.
    /// </summary>
    public sealed class UnknownMessageResponseAccessor: ResponseAccessor<UnknownMessageResponse>
    {
      public override UnknownMessageResponse Get(Datagram datagram) => datagram.UnknownMessageResponse;
      public override void Set(Datagram datagram, UnknownMessageResponse response)
        => datagram.UnknownMessageResponse = response;
    }
  }
}
