/*
 * Converts input maps between the server-side Shared.V1 protobuf model and the client
 * Service.Protos model, and answers questions about a stored map. ConvertInputMap walks the tree
 * from the top: groups, actions, touch controls, position ratios and input controls. At each step
 * it builds fresh client messages and substitutes an empty server message for any missing
 * sub-message, so no converter receives null. ConvertPlatformSimulatedTouchControls narrows each
 * action's touch layout to one screen aspect ratio and falls back to the positions that carry no
 * ratio. The remaining static helpers parse stored bytes, blank labels before upload, and derive
 * an origin value from the providers recorded on the map, its groups and its actions.
 */
namespace Google.Hpe.Service.InputMap
{
   using System.Collections.Generic;
   using System.Linq;
   using Google.Protobuf;
   using Google.Hpe.Service.Protos;
   using Google.Hpe.Shared.V1;
   using Google.Play.Games.Metrics;

   /// <summary>
   /// Utility class for converting between server-side InputMap models and client protocol buffers.
   /// </summary>
   public class InputMapUtil
   {
      /// <summary>
      /// Parses an InputMap from a ByteString.
      /// </summary>
      /// <param name="bytes">The ByteString containing the serialized InputMap.</param>
      /// <returns>The parsed InputMap.</returns>
      public static Shared.V1.InputMap? ParseInputMap(ByteString? bytes)
      {
         // Null or zero-length input means nothing is stored. Malformed non-empty bytes are not
         // caught here, so the protobuf parse exception reaches the caller.
         if (bytes == null || bytes.IsEmpty)
         {
            return null;
         }

         var inputMap = Shared.V1.InputMap.Parser.ParseFrom(bytes);
         // A parsed map with no actions, no reserved controls, default mouse flags and no RemapAll
         // option is also returned as null, so callers treat it like absent data.
         return IsEffectivelyEmpty(inputMap) ? null : inputMap;
      }

      /// <summary>
      /// Converts an InputMap from its server-side format to the client-side protobuf format.
      /// </summary>
      /// <param name="serverMap">The server-side InputMap.</param>
      /// <param name="aspectRatio">The aspect ratio to filter the input layout for.</param>
      /// <returns>A client-side InputMap protocol buffer.</returns>
      public static Service.Protos.InputMap ConvertInputMap(Shared.V1.InputMap serverMap,
         Service.Protos.ScreenAspectRatio aspectRatio)
      {
         // Every group and action is filtered for the same aspectRatio. That ratio is also stamped
         // on the result so the client knows which layout it received.
         return new Service.Protos.InputMap
         {
            InputGroups =
            {
               serverMap.InputGroups.Select(x => ConvertInputGroup(x, aspectRatio)),
            },
            MouseSettings = ConvertMouseSettings(serverMap.MouseSettings ?? new Shared.V1.MouseSettings()),
            InputRemappingOption = serverMap.InputRemappingOption,
            ReservedControls =
            {
               serverMap.ReservedControls.Select(ConvertInputControls),
            },
            InputMapId = ConvertInputIdentifier(serverMap.InputMapId ?? new Shared.V1.InputIdentifier()),
            AspectRatio = aspectRatio,
         };
      }

      internal static Service.Protos.MouseSettings ConvertMouseSettings(Shared.V1.MouseSettings serverMouseSettings)
      {
         return new Service.Protos.MouseSettings
         {
            AllowMouseSensitivityAdjustment = serverMouseSettings.AllowMouseSensitivityAdjustment,
            InvertMouseMovement = serverMouseSettings.InvertMouseMovement,
         };
      }

      internal static Service.Protos.InputIdentifier ConvertInputIdentifier(
         Shared.V1.InputIdentifier serverInputIdentifier)
      {
         return new Service.Protos.InputIdentifier
         {
            VersionString = serverInputIdentifier.VersionString ?? "",
            UniqueId = serverInputIdentifier.UniqueId,
            InputProvider = serverInputIdentifier.InputProvider,
         };
      }

      internal static Service.Protos.InputGroup ConvertInputGroup(Shared.V1.InputGroup serverInputGroup,
         Service.Protos.ScreenAspectRatio aspectRatio)
      {
         return new Service.Protos.InputGroup
         {
            GroupLabel = serverInputGroup.GroupLabel ?? "",
            InputGroupId = ConvertInputIdentifier(serverInputGroup.InputGroupId ?? new Shared.V1.InputIdentifier()),
            InputActions =
            {
               serverInputGroup.InputActions.Select(x => ConvertInputAction(x, aspectRatio)),
            },
            ShootModeActions =
            {
               serverInputGroup.ShootModeActions.Select(x => ConvertInputAction(x, aspectRatio)),
            },
            InputRemappingOption = serverInputGroup.InputRemappingOption,
            InputGroupStatus = serverInputGroup.InputGroupStatus,
         };
      }

      /// <summary>
      /// Converts an InputAction from the server format to the client format.
      /// This includes converting PlatformSimulatedTouchControls with position ratios.
      /// </summary>
      /// <seealso cref="Service.Protos.InputAction.ProvidedPlatformSimulatedTouchControls"/>
      internal static Service.Protos.InputAction ConvertInputAction(Shared.V1.InputAction serverInputAction,
         Service.Protos.ScreenAspectRatio aspectRatio)
      {
         // Both touch-control fields are built from the same server controls, which yields two
         // equal but separate messages. A missing server message becomes an empty one, which gives
         // default settings and no positions.
         var protoInputAction =
            new Service.Protos.InputAction
            {
               PlatformSimulatedTouchControls =
                  ConvertPlatformSimulatedTouchControls(
                     serverInputAction.PlatformSimulatedTouchControls ?? new Shared.V1.PlatformSimulatedTouchControls(),
                     aspectRatio),
               ProvidedPlatformSimulatedTouchControls =
                  ConvertPlatformSimulatedTouchControls(
                     serverInputAction.PlatformSimulatedTouchControls ?? new Shared.V1.PlatformSimulatedTouchControls(),
                     aspectRatio),
               ActionLabel = serverInputAction.ActionLabel ?? "",
               InputControls = ConvertInputControls(serverInputAction.InputControls ?? new Shared.V1.InputControls()),
               InputActionId = ConvertInputIdentifier(serverInputAction.InputActionId ?? new Shared.V1.InputIdentifier()),
               InputRemappingOption = serverInputAction.InputRemappingOption,
            };

         // RemappedInputControls is set only when the server has it, so the client message leaves
         // it absent rather than holding an empty controls message. InputControls, by contrast, is
         // always filled.
         if (serverInputAction.RemappedInputControls != null)
         {
            protoInputAction.RemappedInputControls =
               ConvertInputControls(serverInputAction.RemappedInputControls);
         }

         return protoInputAction;
      }

      internal static Service.Protos.PlatformSimulatedTouchControls ConvertPlatformSimulatedTouchControls(
         Shared.V1.PlatformSimulatedTouchControls controls, Service.Protos.ScreenAspectRatio aspectRatio)
      {
         var protoPlatformSimulatedTouchControls =
            new Service.Protos.PlatformSimulatedTouchControls
            {
               ControlsBehavior = controls.ControlsBehavior,
               DoubleTapDelayTimeMs = controls.DoubleTapDelayTimeMs,
               SwipeDurationMs = controls.SwipeDurationMs,
               ZoomScale = controls.ZoomScale,
               ZoomOutInitialScale = controls.ZoomOutInitialScale,
               VirtualJoystickRadius = controls.VirtualJoystickRadius,
               PositionsByAspectRatios =
               {
                  controls.PositionsByAspectRatios.Select(ConvertPositionsByAspectRatio),
               },
            };

         // Find positions for the target aspect ratio.
         Service.Protos.PositionsByAspectRatio? positionsByRatio =
            protoPlatformSimulatedTouchControls.PositionsByAspectRatios
               .FirstOrDefault(x => x.AspectRatio.Equals(aspectRatio));

         // A match needs an entry whose converted ratio equals the target and whose ratio field is
         // present, and only the first such entry is used. If there is none, the action's legacy
         // ControlPositions and ControlUiOverridePositions are copied instead. Example: entries
         // for two ratios and a target that matches neither give the legacy positions.
         if (positionsByRatio?.HasAspectRatio == true)
         {
            // Adding the repeated field appends every position of the chosen entry. The full
            // per-ratio list also stays in PositionsByAspectRatios.
            protoPlatformSimulatedTouchControls.ControlPositions.Add(positionsByRatio.ControlPositions);
            protoPlatformSimulatedTouchControls.ControlUiOverridePositions.Add(
               positionsByRatio.ControlUiOverridePositions);
         }
         else
         {
            // Fallback to legacy positions if no specific aspect ratio found.
            protoPlatformSimulatedTouchControls.ControlPositions.AddRange(
               controls.ControlPositions.Select(ConvertScreenPositionRatio));
            protoPlatformSimulatedTouchControls.ControlUiOverridePositions.AddRange(
               controls.ControlUiOverridePositions.Select(ConvertScreenPositionRatio));
         }

         return protoPlatformSimulatedTouchControls;
      }

      internal static Service.Protos.ScreenPositionRatio ConvertScreenPositionRatio(
         Shared.V1.ScreenPositionRatio screenPositionRatio)
      {
         return new Service.Protos.ScreenPositionRatio
         {
            XPositionRatio = screenPositionRatio.XPositionRatio,
            YPositionRatio = screenPositionRatio.YPositionRatio,
         };
      }

      internal static Service.Protos.PositionsByAspectRatio ConvertPositionsByAspectRatio(
         Shared.V1.PositionsByAspectRatio posByRatio)
      {
         // The aspect ratio enum is cast by numeric value, so the two enums' values must stay
         // aligned for the lookup in ConvertPlatformSimulatedTouchControls to find a match.
         return new Service.Protos.PositionsByAspectRatio
         {
            AspectRatio = (Service.Protos.ScreenAspectRatio)posByRatio.AspectRatio,
            ControlPositions =
            {
               posByRatio.ControlPositions.Select(ConvertScreenPositionRatio),
            },
            ControlUiOverridePositions =
            {
               posByRatio.ControlUiOverridePositions.Select(ConvertScreenPositionRatio),
            },
         };
      }

      internal static Service.Protos.InputControls ConvertInputControls(Shared.V1.InputControls serverInputControls)
      {
         // Keycodes are copied as they are, while mouse actions are cast one by one, by numeric
         // value, into the client enum.
         return new Service.Protos.InputControls
         {
            Keycodes = { serverInputControls.Keycodes },
            MouseActions =
            {
               serverInputControls.MouseActions.Cast<Service.Protos.InputControls.Types.MouseAction>(),
            },
         };
      }

      // Client provided layout consumes meaningful server resources (e.g. disk and SAPDB) and we want
      // to avoid storing it, but we must be careful not to break compatibility with PGS2 management
      // service. We remove the bulkiest fields (`ActionLabel`), but we retain the remainder due to
      // uncertainty about how management uses those fields (e.g. `ContentUnmatchReason`).
      public static Shared.V1.InputMap? SanitizeForUpload(Shared.V1.InputMap map)
      {
         if (map == null)
            return null;

         // Protobuf Clone makes a deep copy, so clearing labels below leaves the caller's map
         // unchanged.
         var clonedMap = map.Clone();

         foreach (var group in clonedMap.InputGroups)
         {
            // Group and action labels are set to empty strings rather than removed. Every other
            // field, including ids and touch layouts, is kept.
            group.GroupLabel = "";
            foreach (var action in group.InputActions)
            {
               action.ActionLabel = "";
            }

            foreach (var action in group.ShootModeActions)
            {
               action.ActionLabel = "";
            }
         }

         return clonedMap;
      }

      /// <summary>
      /// Only the map's own identifier is consulted here, unlike CalculateOrigin, which also walks
      /// groups and actions. A missing identifier counts as Undefined and so maps to PickerGoogle,
      /// the same as Google.
      /// </summary>
      public static InputMapDetails.Types.Origin GetProvidedOrigin(Shared.V1.InputMap? map)
      {
         if (map == null)
            return InputMapDetails.Types.Origin.Unmatched;

         InputProvider provider = map.InputMapId?.InputProvider ?? InputProvider.Undefined;
         return provider switch
         {
            InputProvider.Undefined or InputProvider.Google => InputMapDetails.Types.Origin.PickerGoogle,
            InputProvider.User => InputMapDetails.Types.Origin.PickerDef,
            InputProvider.Developer => InputMapDetails.Types.Origin.DeveloperProvided,
            _ => InputMapDetails.Types.Origin.UnknownProvider,
         };
      }

      public static bool IsEffectivelyEmpty(Shared.V1.InputMap? map)
      {
         if (map == null)
            return true;

         // A group counts only if it has at least one input or shoot-mode action. Groups with no
         // actions, or with labels alone, do not make the map non-empty.
         bool hasGroups = map.InputGroups.Any(g => g.InputActions.Count > 0 || g.ShootModeActions.Count > 0);
         bool hasMouseSettings = map.MouseSettings?.AllowMouseSensitivityAdjustment == true ||
            map.MouseSettings?.InvertMouseMovement == true;

         // Any one signal is enough to make the map non-empty. For example, a map with no groups
         // but with RemapAll set is kept.
         return !(hasGroups || hasMouseSettings || map.ReservedControls.Count > 0 ||
            map.InputRemappingOption == InputRemapOption.RemapAll);
      }

      public static bool HasRemappedControls(Shared.V1.InputMap? map)
      {
         if (map == null)
            return false;

         // Checks whether any single input action has at least one remapped keycode or mouse action.
         foreach (var group in map.InputGroups)
         {
            // Regular and shoot-mode actions are checked alike. An empty RemappedInputControls
            // message does not count, and the scan stops at the first action with a key or mouse
            // remap.
            foreach (var action in group.InputActions.Concat(group.ShootModeActions))
            {
               if (action.RemappedInputControls is { } controls &&
                   (controls.Keycodes.Count > 0 || controls.MouseActions.Count > 0))
               {
                  return true;
               }
            }
         }

         return false;
      }

      public static InputMapDetails.Types.Origin CalculateOrigin(Shared.V1.InputMap? map)
      {
         if (map == null)
            return InputMapDetails.Types.Origin.Unmatched;

         (bool hasGoogle, bool hasDeveloper, bool hasUser, bool hasUndefined) = AnalyzeMapComposition(map);

         // Providers are ranked Google first, then Developer, then Undefined, and any User
         // identifier only selects the user-modified variant. Example: a map id of Developer plus
         // one User action gives DeveloperProvidedUserModified.
         if (hasGoogle)
         {
            return hasUser ? InputMapDetails.Types.Origin.PickerGoogleUserModified
               : InputMapDetails.Types.Origin.PickerGoogle;
         }

         if (hasDeveloper)
         {
            return hasUser ? InputMapDetails.Types.Origin.DeveloperProvidedUserModified
               : InputMapDetails.Types.Origin.DeveloperProvided;
         }

         if (hasUndefined)
         {
            return hasUser ? InputMapDetails.Types.Origin.UnknownProviderUserModified
               : InputMapDetails.Types.Origin.UnknownProvider;
         }

         // This is reached only when every identifier is User or an unrecognised provider value.
         // If all of them are unrecognised, the result is UndefinedOrigin.
         return hasUser ? InputMapDetails.Types.Origin.PickerDef
            : InputMapDetails.Types.Origin.UndefinedOrigin;
      }

      /// <summary>
      /// Records which providers appear across the map id, every group id and every regular and
      /// shoot-mode action id. A missing id is recorded as Undefined, so a map lacking any id can
      /// never yield PickerDef.
      /// </summary>
      private static (bool hasGoogle, bool hasDeveloper, bool hasUser, bool hasUndefined) AnalyzeMapComposition(
         Shared.V1.InputMap map)
      {
         bool hasGoogle = false;
         bool hasDeveloper = false;
         bool hasUser = false;
         bool hasUndefined = false;

         void Check(InputProvider p)
         {
            switch (p)
            {
               case InputProvider.Google:
                  hasGoogle = true;
                  break;
               case InputProvider.User:
                  hasUser = true;
                  break;
               case InputProvider.Developer:
                  hasDeveloper = true;
                  break;
               case InputProvider.Undefined:
                  hasUndefined = true;
                  break;
               default:
                  break;
            }
         }

         Check(map.InputMapId?.InputProvider ?? InputProvider.Undefined);

         foreach (var group in map.InputGroups)
         {
            Check(group.InputGroupId?.InputProvider ?? InputProvider.Undefined);
            foreach (var action in group.InputActions.Concat(group.ShootModeActions))
            {
               Check(action.InputActionId?.InputProvider ?? InputProvider.Undefined);
            }
         }

         return (hasGoogle, hasDeveloper, hasUser, hasUndefined);
      }

      /// <summary>
      /// Checks whether the provided input map contains a compatible layout for the target aspect ratio.
      /// </summary>
      /// <param name="inputMap">The input map to check. If null or without input groups, returns false.</param>
      /// <param name="targetAspectRatio">The target aspect ratio to look for compatible layouts.</param>
      /// <returns>
      /// True if:
      /// - The input map has no PlatformSimulatedTouchControls with PositionsByAspectRatios
      ///   (meaning there are no layouts to be incompatible), OR
      /// - Any PlatformSimulatedTouchControls contains a layout matching the target aspect ratio.
      /// False if the input map contains layouts but none match the target aspect ratio.
      /// </returns>
      internal static bool HasLayoutForAspectRatio(Shared.V1.InputMap? inputMap,
         Shared.V1.ScreenAspectRatio targetAspectRatio)
      {
         if (inputMap?.InputGroups == null)
            return false;

         var platformControls = inputMap.InputGroups
            .SelectMany(g => (g.InputActions ?? Enumerable.Empty<Shared.V1.InputAction>())
               .Concat(g.ShootModeActions ?? Enumerable.Empty<Shared.V1.InputAction>()))
            .Select(a => a.PlatformSimulatedTouchControls)
            .Where(tc => tc != null && tc.PositionsByAspectRatios?.Count > 0)
            .ToList();

         // Only actions whose touch controls carry per-ratio positions are considered, and if none
         // do, nothing can conflict and the result is true. Otherwise one action with an entry for
         // the target ratio makes the whole map true, even if other actions lack one.
         return !platformControls.Any() || platformControls.Any(tc =>
            tc.PositionsByAspectRatios.Any(pos => pos.AspectRatio == targetAspectRatio));
      }
   }
}
