/*
 * Drives the account login panel with simulated mouse and keyboard input. Starting with an account
 * URL puts the panel on screen. Each check reads the IMGUI controls that GuiScreen captured from
 * the last drawn frame, so a frame must run after input before the result can be read.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

// The IMGUI screen through a game panel: the account login panel, shown when an account service is named.
public class ScreenTests
{
    static void ClickAt(GuiControl control) => TestWorld.ClickAt(control.Center);

    [Fact]
    public void AClickOnTheRegisterTabShowsTheRegisterForm()
    {
        TestWorld.Start("-labscavs-account-url", "http://127.0.0.1:9/");
        // The login form has no register button and one password field. The register tab adds a
        // confirmation field, making two.
        Assert.Null(GuiScreen.Find("Button", "注册并登录"));
        Assert.Single(GuiScreen.Controls, c => c.Kind == "PasswordField");

        TestWorld.Click("注册");
        Assert.NotNull(GuiScreen.Find("Button", "注册并登录"));
        Assert.Equal(2, GuiScreen.Controls.Count(c => c.Kind == "PasswordField"));
    }

    [Fact]
    public void TypedTextReachesTheFieldsTheGameReads()
    {
        TestWorld.Start("-labscavs-account-url", "http://127.0.0.1:9/");
        TestWorld.Click("注册");
        // These controls come from the frame before typing, and later clicks reuse their centres,
        // so the layout must not shift between frames.
        GuiControl[] passwords = GuiScreen.Controls.Where(c => c.Kind == "PasswordField").ToArray();
        // The name field is found by kind alone, because it is the only TextField on this form.
        ClickAt(GuiScreen.Controls.Single(c => c.Kind == "TextField"));
        WindowInput.Type("tester");
        // This frame redraws the form so that the typed text and the focus show up in
        // GuiScreen.Controls.
        TestWorld.Frames(1);
        GuiControl name = GuiScreen.Controls.Single(c => c.Kind == "TextField");
        Assert.True(name.Focused);
        Assert.Equal("tester", name.Text);

        // Different password and confirmation: the form's check reads both and refuses.
        ClickAt(passwords[0]);
        WindowInput.Type("secret1");
        ClickAt(passwords[1]);
        WindowInput.Type("secret2");
        TestWorld.Frames(1);
        TestWorld.Click("注册并登录");
        Assert.NotNull(GuiScreen.Find("Label", "两次密码不一致"));
    }
}
