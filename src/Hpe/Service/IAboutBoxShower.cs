/*
 * A single-method contract for showing the about box.
 */
namespace Google.Hpe.Service {

public interface IAboutBoxShower {
  void ShowAboutBox();
}

}
