/*
 * Tests UserLibraryCategoryService and moving a library item into a category, with password
 * sign-ins of two users. Names and ids get a GUID suffix, so repeated runs and shared backend rows
 * never clash, and every check filters by that unique value.
 */
using PelnoTia.Addin.Models;
using PelnoTia.Addin.Services;
using Xunit;

namespace PelnoTia.Addin.Tests;

public class UserLibraryCategoryTests
{
    [Fact]
    public async Task CategoryIsCreatedAndListedForItsOwnerOnly()
    {
        var (anaId, anaToken) = await TestBackend.SignInAsync(TestBackend.Ana);
        var (brunoId, brunoToken) = await TestBackend.SignInAsync(TestBackend.Bruno);
        var service = new UserLibraryCategoryService();
        var name = "Portas " + Guid.NewGuid().ToString("N");

        await service.CreateCategoryAsync(anaId, anaToken, name);

        Assert.Single(await service.GetCategoriesAsync(anaId, anaToken), c => c.Name == name);
        // Neither the other user's id nor the owner's id with the other user's token shows the
        // category.
        Assert.DoesNotContain(await service.GetCategoriesAsync(brunoId, brunoToken), c => c.Name == name);
        Assert.DoesNotContain(await service.GetCategoriesAsync(anaId, brunoToken), c => c.Name == name);
    }

    [Fact]
    public async Task ItemMovedIntoACategoryComesBackWithIt()
    {
        var (userId, token) = await TestBackend.SignInAsync(TestBackend.Bruno);
        var library = new UserLibraryService();
        var variantId = "var-" + Guid.NewGuid().ToString("N");
        var category = "Janelas " + Guid.NewGuid().ToString("N");
        // An item built by hand with source "pro", reusing the variant id as product and reference
        // id.
        await library.UpsertGenericItemAsync(userId, token, new UserLibraryItem
        {
            ProductId = variantId, VariantId = variantId, Title = "Janela Teste", SourceType = "pro",
            SourceReferenceId = variantId, IsInLibrary = true, UserCategory = "Sem categoria"
        });
        var item = Assert.Single(await library.GetItemsAsync(userId, token), i => i.VariantId == variantId);

        await library.UpdateItemCategoryAsync(item.Id, category, token);

        // The category is read back from a fresh listing, not from the local item.
        Assert.Equal(category, (await library.GetItemsAsync(userId, token)).Single(i => i.Id == item.Id).UserCategory);
    }
}
