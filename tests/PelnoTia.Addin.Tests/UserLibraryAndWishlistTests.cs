/*
 * Tests UserLibraryService and WishlistService with password sign-ins of two users. Each test
 * makes a product with fresh GUID ids, so no row from another test or run matches it. The checks
 * are that repeated upserts or adds do not duplicate, that a category set on an item survives a
 * later upsert, and that another user's token neither sees nor deletes the item.
 */
using PelnoTia.Addin.Models;
using PelnoTia.Addin.Services;
using Xunit;

namespace PelnoTia.Addin.Tests;

public class UserLibraryAndWishlistTests
{
    /// <summary>
    /// Every call gives new product and variant ids, so lookups by VariantId find only this test's
    /// rows.
    /// </summary>
    private static StoreProductItem NewProduct() => new()
    {
        Id = "prod-" + Guid.NewGuid().ToString("N"),
        VariantId = "var-" + Guid.NewGuid().ToString("N"),
        Title = "Cadeira Teste",
        Description = "Produto da loja",
        ImageUrl = "https://cdn.revitblocks.test/p.png",
        PriceText = "R$ 10,00"
    };

    [Fact]
    public async Task LibraryItemIsUpsertedFavouritedAndRemovedForItsOwnerOnly()
    {
        var (anaId, anaToken) = await TestBackend.SignInAsync(TestBackend.Ana);
        var (brunoId, brunoToken) = await TestBackend.SignInAsync(TestBackend.Bruno);
        var service = new UserLibraryService();
        var product = NewProduct();

        await service.UpsertItemAsync(anaId, anaToken, product, isFavorite: false, isInLibrary: true);
        // Upserting the same variant twice must leave a single item.
        await service.UpsertItemAsync(anaId, anaToken, product, isFavorite: false, isInLibrary: true);
        var item = Assert.Single(await service.GetItemsAsync(anaId, anaToken), i => i.VariantId == product.VariantId);
        // A new item gets the "Sem categoria" category by default.
        Assert.Equal("Sem categoria", item.UserCategory);
        Assert.True(item.IsInLibrary);
        Assert.False(item.IsFavorite);

        await service.UpdateItemCategoryAsync(item.Id, "Sala", anaToken);
        // An upsert after the category change keeps "Sala" instead of resetting it.
        await service.UpsertItemAsync(anaId, anaToken, product, isFavorite: true, isInLibrary: true);
        Assert.Equal("Sala", (await service.GetItemsAsync(anaId, anaToken)).Single(i => i.Id == item.Id).UserCategory);

        await service.UpdateItemFavoriteAsync(item.Id, true, anaToken);
        Assert.True((await service.GetItemsAsync(anaId, anaToken)).Single(i => i.Id == item.Id).IsFavorite);

        // The second user's token sees none of the first user's items, even with the owner's id,
        // and deleting with it leaves the item in place.
        Assert.DoesNotContain(await service.GetItemsAsync(anaId, brunoToken), i => i.Id == item.Id);
        await service.DeleteItemAsync(anaId, brunoToken, product.VariantId);
        Assert.Contains(await service.GetItemsAsync(anaId, anaToken), i => i.Id == item.Id);

        await service.DeleteItemAsync(anaId, anaToken, product.VariantId);
        Assert.DoesNotContain(await service.GetItemsAsync(anaId, anaToken), i => i.Id == item.Id);
    }

    [Fact]
    public async Task WishlistAddsListsAndRemovesAVariant()
    {
        var (userId, token) = await TestBackend.SignInAsync(TestBackend.Bruno);
        var service = new WishlistService();
        var product = NewProduct();

        await service.AddAsync(userId, token, product);
        // Adding the same variant twice keeps a single wishlist entry.
        await service.AddAsync(userId, token, product);
        Assert.Single(await service.GetWishlistVariantIdsAsync(userId, token), v => v == product.VariantId);

        await service.RemoveAsync(userId, token, product.VariantId);
        Assert.DoesNotContain(product.VariantId, await service.GetWishlistVariantIdsAsync(userId, token));
    }
}
