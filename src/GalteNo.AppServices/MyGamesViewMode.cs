/*
 * Two layouts for the My Games page: a grid or a list.
 */
namespace GalteNo.AppServices;

public enum MyGamesViewMode
{
    Grid,
    List,
}
