/*
 * Names three recipe listing modes: Library, Mine and Favourites.
 */
namespace ZaldaDex.Cookbook.Pages;

public enum RecipesMode { Library, Mine, Favourites }
